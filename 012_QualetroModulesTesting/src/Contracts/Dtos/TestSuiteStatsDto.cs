namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Statistics for a single test suite.
/// </summary>
public record TestSuiteStatsDto(
    Guid TestSuiteId,
    string TestSuiteName,
    int TotalRuns,
    int PassedRuns,
    int FailedRuns,
    int ErrorRuns,
    double PassRatePercent,
    long? AverageDurationMs,
    int TotalTestCasesExecuted,
    int TotalAssertionsPassed,
    int TotalAssertionsFailed,
    DateTime? LastRunAt,
    string? LastRunStatus,
    TrendIndicatorDto Trend);

/// <summary>
/// Trend represented by comparing recent pass rate to all historical pass rate.
/// </summary>
public record TrendIndicatorDto(
    double RecentPassRate,
    double HistoricalPassRate,
    string Direction);
