using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UnlinkSharedComponent;

/// <summary>
/// Needs the specs:write permission and an Admin role on the project; IProjectScoped ties the
/// check to ProjectPublicId, and UsagePublicId names the component usage to unlink.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UnlinkSharedComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid UsagePublicId,
    long UserId
) : ICommand, IProjectScoped;
