/*
 * Immutable snapshot read model carrying its resources, warnings and timestamps; BaseSeedId,
 * LastRestoredAt and ModifiedAt are nullable, so absent values arrive as null.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

using System;
using System.Collections.Generic;
using Qualetro.Modules.Testing.Domain.ValueObjects;

public record SnapshotDetailDto(
    Guid Id,
    string Name,
    string? Description,
    SnapshotType Type,
    Guid EnvironmentId,
    Guid? BaseSeedId,
    IReadOnlyList<SnapshotResourceDto> Resources,
    IReadOnlyList<string> Warnings,
    DateTime? LastRestoredAt,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
