/*
 * Positional record describing a snapshot: its id, name, optional description, type, environment
 * id, optional base seed id, resource count, and created, modified and last-restored times.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SnapshotDto(
    Guid Id,
    string Name,
    string? Description,
    SnapshotType Type,
    Guid EnvironmentId,
    Guid? BaseSeedId,
    int ResourceCount,
    DateTime? LastRestoredAt,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
