/*
 * Immutable records carrying dashboard totals, a decimal pass rate, and two trends, each a value,
 * direction text and label.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record DashboardStatsDto(
    int TotalApiSpecs,
    int TotalEndpoints,
    int TotalTests,
    int FailingTests,
    decimal TestPassRate,
    int ActiveMockServers,
    int PublishedVersions,
    TrendDto ApiSpecsTrend,
    TrendDto TestPassRateTrend
);

public record TrendDto(
    decimal Value,
    string Direction,
    string Label
);
