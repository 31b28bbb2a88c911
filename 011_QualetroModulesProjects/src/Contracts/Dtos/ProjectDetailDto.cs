/*
 * Project details with its environments; the lock fields default to unlocked with a null reason.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record ProjectDetailDto(
    Guid Id,
    string Name,
    string Slug,
    string Description,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    IReadOnlyList<EnvironmentDto> Environments,
    bool IsLocked = false,
    string? LockedReason = null);
