/*
 * Record carrying one spec's overall score, four category scores, endpoint count and trend, plus a
 * calculation time that may be null.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgGovernanceScore;

public record SpecScoreSummaryDto(
    Guid SpecPublicId,
    string SpecName,
    int OverallScore,
    int StyleGuideScore,
    int DocumentationScore,
    int SecurityScore,
    int ConsistencyScore,
    int EndpointCount,
    int TrendPercentage,
    string TrendDirection,
    DateTime? CalculatedAt
);
