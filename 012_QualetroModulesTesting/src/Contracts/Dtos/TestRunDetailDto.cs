/*
 * Immutable record that pairs one test run's counts and timing with its list of per-case results.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Trailing counts default to 0 and environment and baseline fields to null when omitted.
/// </summary>
public record TestRunDetailDto(
    Guid Id,
    Guid TestSuiteId,
    string TestSuiteName,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string Status,
    int TotalCases,
    int PassedCases,
    int FailedCases,
    IReadOnlyList<TestResultDto> Results,
    DateTime CreatedAt,
    int PendingCases = 0,
    Guid? EnvironmentId = null,
    string? EnvironmentName = null,
    string? BaselineVersionNumber = null,
    bool? BaselineIsFrozen = null,
    int BlockedCases = 0);
