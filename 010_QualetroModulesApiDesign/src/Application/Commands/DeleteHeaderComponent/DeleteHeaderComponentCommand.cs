using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteHeaderComponent;

/// <summary>
/// Command to delete a header component.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteHeaderComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid HeaderComponentPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
