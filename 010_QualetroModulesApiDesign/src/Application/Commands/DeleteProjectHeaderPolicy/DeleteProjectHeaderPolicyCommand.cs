/*
 * Names one project header policy to delete, along with its organization, project and deleting
 * user.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteProjectHeaderPolicy;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// It has the same specs:delete permission and Editor role as the header component delete.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteProjectHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid HeaderPolicyPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
