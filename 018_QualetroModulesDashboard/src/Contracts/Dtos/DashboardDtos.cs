/*
 * Immutable records carrying a project's dashboard figures: counts, rates, coverage values,
 * environment states, health factors and per-date test trend points.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record ProjectDashboardDto(
    int TotalEndpoints,
    int DraftEndpoints,
    int TotalSchemas,
    int UnusedSchemas,
    decimal TestPassRate,
    TrendDto TestPassRateTrend,
    int MockRulesCount,
    bool HasMockServer,
    decimal DocumentationCoverage,
    decimal TestCoverage,
    decimal MockCoverage,
    IReadOnlyList<EnvironmentStatusDto> Environments,
    IReadOnlyList<TestRunSummaryDto> RecentTestRuns,
    IReadOnlyList<VersionSummaryDto> RecentVersions
);

/// <summary>
/// IsReadOnly defaults to false, so a caller passing only the first five arguments gets false.
/// </summary>
public record EnvironmentStatusDto(
    Guid Id,
    string Name,
    string Type,
    int VariableCount,
    bool IsActive,
    bool IsReadOnly = false
);

/// <summary>
/// SecurityScore is the only nullable factor here, so readers must handle a missing score.
/// </summary>
public record HealthFactorsDto(
    int TestPassRate,
    int DocCoverage,
    int? SecurityScore,
    int EndpointCompleteness,
    int MockCoverage
);

public record TestTrendDataDto(
    DateOnly Date,
    decimal PassRate,
    int TotalRuns,
    int Passed,
    int Failed
);
