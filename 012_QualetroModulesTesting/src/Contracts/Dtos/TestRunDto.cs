/*
 * Immutable summary of one test run, without per-case results.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// CompletedAt and DurationMs are nullable; omitted trailing counts default to 0, other trailing
/// fields to null.
/// </summary>
public record TestRunDto(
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
    int PendingCases = 0,
    Guid? EnvironmentId = null,
    string? EnvironmentName = null,
    string? BaselineVersionNumber = null,
    bool? BaselineIsFrozen = null,
    int BlockedCases = 0);
