/*
 * Immutable records that carry a feedback summary result: overall positive and negative counts
 * with a rate, per-day trend rows, and two page ranking lists.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetPageFeedback;

namespace Qualetro.Modules.Documentation.Application.Queries.GetFeedbackSummary;

public record FeedbackSummaryResult(
    int TotalFeedback,
    int PositiveCount,
    int NegativeCount,
    double PositiveRate,
    IReadOnlyList<DailyFeedbackTrend> Trends,
    IReadOnlyList<PageFeedbackRanking> TopPages,
    IReadOnlyList<PageFeedbackRanking> BottomPages);

public record DailyFeedbackTrend(
    DateTime Date,
    int PositiveCount,
    int NegativeCount);

/// <summary>
/// The same ranking shape fills both the TopPages and BottomPages lists of the summary.
/// </summary>
public record PageFeedbackRanking(
    Guid PagePublicId,
    string PageTitle,
    string PageSlug,
    FeedbackTargetKind TargetKind,
    string? SpecName,
    int PositiveCount,
    int NegativeCount,
    int TotalCount);
