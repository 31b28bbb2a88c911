/*
 * Immutable restore outcome that combines per-step cleanup results with an optional re-seed
 * result; Error can be null.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

using System.Collections.Generic;

public record SnapshotRestoreResultDto(
    bool Success,
    string Phase,
    long ElapsedMilliseconds,
    IReadOnlyList<SnapshotCleanupStepResultDto> CleanupResults,
    SeedExecutionResultDto? ReSeedResult,
    IReadOnlyList<string> Warnings,
    string? Error);
