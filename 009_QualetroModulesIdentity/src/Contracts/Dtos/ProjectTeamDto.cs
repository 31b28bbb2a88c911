using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Summary of a team granted project access.
/// </summary>
public record ProjectTeamDto(
    Guid TeamPublicId,
    string TeamName,
    TeamProjectRole Role,
    DateTime AssignedAt);
