/*
 * Command record carrying a team's new Name and optional Description with the acting UserId.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateTeam;

/// <summary>
/// Plain ICommand with no result type, so handling it returns no DTO.
/// </summary>
[RequirePermission("org:manage-teams")]
public record UpdateTeamCommand(
    Guid OrganizationPublicId,
    Guid TeamPublicId,
    string Name,
    string? Description,
    long UserId
) : ICommand;
