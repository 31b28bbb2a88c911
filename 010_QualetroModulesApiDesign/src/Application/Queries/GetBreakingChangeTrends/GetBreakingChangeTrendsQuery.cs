using Qualetro.Shared.Authorization;

using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangeTrends;

/// <summary>
/// Trend data point.
/// </summary>
public record TrendDataPoint(
    DateOnly Date,
    int BreakingCount
);

/// <summary>
/// Spec summary for breaking changes.
/// </summary>
public record SpecBreakingChangeSummary(
    Guid SpecPublicId,
    string SpecName,
    int BreakingCount,
    string TrendDirection
);

/// <summary>
/// Organization breaking change trend data.
/// </summary>
public record BreakingChangeTrendDto(
    DateTime From,
    DateTime To,
    int TotalBreakingChanges,
    int? TrendPercentage,
    string TrendDirection,
    IReadOnlyList<TrendDataPoint> DataPoints,
    IReadOnlyList<SpecBreakingChangeSummary> TopSpecs
);

/// <summary>
/// Query to get breaking change trends for an organization.
/// </summary>
/// <param name="OrganizationId">The organization ID.</param>
/// <param name="Period">The trend period.</param>
[RequireOrgMembership]
public record GetBreakingChangeTrendsQuery(
    long OrganizationId,
    TrendPeriod Period = TrendPeriod.ThirtyDays
) : IQuery<BreakingChangeTrendDto>;
