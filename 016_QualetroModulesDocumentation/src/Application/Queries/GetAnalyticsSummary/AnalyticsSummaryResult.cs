namespace Qualetro.Modules.Documentation.Application.Queries.GetAnalyticsSummary;

/// <summary>
/// Represents the complete analytics dashboard metrics summary for a documentation portal.
/// </summary>
/// <param name="TotalPageViews">Total number of page views.</param>
/// <param name="TotalUniqueVisitors">Total number of unique visitors.</param>
/// <param name="ViewsTrends">Daily time-series data mapping daily view counts.</param>
/// <param name="TopPages">Most viewed guide pages.</param>
/// <param name="TopSearchTerms">Most frequent user search queries.</param>
/// <param name="ContentGaps">Search terms pointing to missing documentation.</param>
public record AnalyticsSummaryResult(
    int TotalPageViews,
    int TotalUniqueVisitors,
    IReadOnlyList<DailyViewsTrend> ViewsTrends,
    IReadOnlyList<TopPageResult> TopPages,
    IReadOnlyList<SearchTermResult> TopSearchTerms,
    IReadOnlyList<SearchTermResult> ContentGaps);

/// <summary>
/// Represents daily active views and unique visitor counts.
/// </summary>
public record DailyViewsTrend(
    DateTime Date,
    int ViewCount,
    int UniqueVisitors);

/// <summary>
/// Represents the most active/viewed pages and related metrics.
/// </summary>
public record TopPageResult(
    Guid PagePublicId,
    string PageTitle,
    string PageSlug,
    int TotalViews,
    int UniqueVisitors);

/// <summary>
/// Represents search queries and terms performed by users.
/// </summary>
public record SearchTermResult(
    string SearchTerm,
    int SearchCount,
    int ResultCount);
