using System;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a scenario run result.
/// </summary>
public record TestScenarioRunDto(
    Guid Id,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string Status,
    int TotalSteps,
    int PassedSteps,
    int FailedSteps,
    int SkippedSteps);
