/*
 * Names one project header component to delete, along with its organization, project and deleting
 * user.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteProjectHeaderComponent;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// The command carries the specs:delete permission and the Editor project role.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteProjectHeaderComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid HeaderComponentPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
