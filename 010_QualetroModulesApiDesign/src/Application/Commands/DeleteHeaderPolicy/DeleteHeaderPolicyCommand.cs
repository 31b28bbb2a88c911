using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteHeaderPolicy;

/// <summary>
/// Command to delete a header policy.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderPolicyPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
