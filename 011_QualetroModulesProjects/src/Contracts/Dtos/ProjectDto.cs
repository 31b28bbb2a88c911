/*
 * Project data record; omitted lock fields default to unlocked with a null reason.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record ProjectDto(
    Guid Id,
    string Name,
    string Slug,
    string? Description,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    int EnvironmentCount,
    bool IsLocked = false,
    string? LockedReason = null
);
