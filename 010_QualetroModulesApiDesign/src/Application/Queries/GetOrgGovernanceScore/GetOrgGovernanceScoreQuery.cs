using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgGovernanceScore;

/// <summary>
/// Query to retrieve the organization-level governance score.
/// </summary>
/// <param name="OrganizationId">The organization ID.</param>
/// <remarks>
/// <para>
/// This query requires <see cref="RequireOrgMembershipAttribute"/>.
/// Any organization member may view the governance score dashboard.
/// </para>
/// </remarks>
[RequireOrgMembership]
public record GetOrgGovernanceScoreQuery(long OrganizationId) : IQuery<OrgGovernanceScoreDto>;

/// <summary>
/// Organization-level governance score DTO.
/// </summary>
/// <param name="OverallScore">Average governance score across all specs.</param>
/// <param name="TrendPercentage">Change relative to the previous period.</param>
/// <param name="TrendDirection">Direction of change.</param>
/// <param name="SpecCount">Total number of specs considered in the score.</param>
/// <param name="MinScore">Lowest score across all specs.</param>
/// <param name="MaxScore">Highest score across all specs.</param>
/// <param name="MedianScore">Median score across all specs.</param>
/// <param name="StyleGuideAvg">Average style guide dimension score.</param>
/// <param name="DocumentationAvg">Average documentation dimension score.</param>
/// <param name="SecurityAvg">Average security dimension score.</param>
/// <param name="ConsistencyAvg">Average API consistency dimension score.</param>
/// <param name="Specs">Per-spec summary list.</param>
public record OrgGovernanceScoreDto(
    int OverallScore,
    int TrendPercentage,
    string TrendDirection,
    int SpecCount,
    int MinScore,
    int MaxScore,
    int MedianScore,
    int StyleGuideAvg,
    int DocumentationAvg,
    int SecurityAvg,
    int ConsistencyAvg,
    IReadOnlyList<SpecScoreSummaryDto> Specs);
