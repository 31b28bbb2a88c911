using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UnlinkResponseHeader;

/// <summary>
/// Needs specs:write and Admin access on ProjectPublicId; unlike the component command it
/// carries no OrganizationId and names the modifier, not the user.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UnlinkResponseHeaderCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseHeaderPublicId,
    long ModifierUserId
) : ICommand, IProjectScoped;
