/*
 * Immutable record of a project assigned to a team, with role and assignment time.
 */
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record TeamProjectDto(
    Guid ProjectPublicId,
    string ProjectName,
    TeamProjectRole Role,
    DateTime AssignedAt
);
