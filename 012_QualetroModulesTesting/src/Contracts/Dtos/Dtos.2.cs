/*
 * Immutable records carry seed and script snippet data, each paired with a list record that holds
 * items plus a separately supplied total count.
 */
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SeedDto(
    Guid Id,
    string Name,
    string Description,
    int PreStepCount,
    int PostStepCount,
    bool StopOnError,
    int TimeoutSeconds,
    DateTime CreatedAt,
    DateTime? ModifiedAt);

/// <summary>
/// TotalCount is set apart from Items, so it need not equal Items.Count.
/// </summary>
public record SeedListDto(IReadOnlyList<SeedDto> Items, int TotalCount);

public record ScriptSnippetDto(
    Guid Id,
    string Name,
    string Description,
    string Code,
    string[] Tags,
    int UsageCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt);

public record ScriptSnippetListDto(IReadOnlyList<ScriptSnippetDto> Items, int TotalCount);
