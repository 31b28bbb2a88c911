/*
 * Computes an organization's governance score by reading the org's non-deleted project ids from
 * the projects context, then its non-deleted API specifications, their endpoint counts and
 * governance snapshots from the API-design context. Per-spec summaries are built first, and the
 * org-level figures are then derived only from specs that have a snapshot. Each lookup stage
 * returns an all-zero result early when it finds nothing, so the later queries never run with an
 * empty id list. Both contexts are only read, with tracking turned off.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgGovernanceScore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Query handler that reads across two DbContexts and holds no state between calls.
/// </summary>
public class GetOrgGovernanceScoreQueryHandler
    : IQueryHandler<GetOrgGovernanceScoreQuery, OrgGovernanceScoreDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetOrgGovernanceScoreQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<OrgGovernanceScoreDto> Handle(
        GetOrgGovernanceScoreQuery request,
        CancellationToken cancellationToken)
    {
        // Get project IDs belonging to this org
        var projectIds = await _projectsDbContext.Projects.AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // With no projects, the result reports a spec count of zero and an empty summary list.
        if (projectIds.Count == 0)
            return EmptyResult();

        // Get all non-deleted specs in those projects
        var specs = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id, s.PublicId, s.Name })
            .ToListAsync(cancellationToken);

        if (specs.Count == 0)
            return EmptyResult();

        // These ids drive the endpoint and snapshot queries below, so the three lookups cost one
        // round trip each rather than one per spec.
        var specIds = specs.Select(s => s.Id).ToList();

        // Single query: endpoint counts for all specs
        var endpointCounts = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => specIds.Contains(e.ApiSpecificationId) && !e.IsDeleted)
            .GroupBy(e => e.ApiSpecificationId)
            .Select(g => new { SpecId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.SpecId, x => x.Count, cancellationToken);

        // Single query: latest snapshot per spec
        var snapshots = await _dbContext.GovernanceSnapshots.AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId))
            .GroupBy(s => s.ApiSpecificationId)
            .Select(g => g.OrderByDescending(s => s.CalculatedAt).First())
            .ToListAsync(cancellationToken);

        // Single query: previous snapshots (1 week ago) for trend
        var oneWeekAgo = DateTime.UtcNow.AddDays(-7);
        // Takes the newest snapshot calculated at or before seven days ago; a spec whose snapshots
        // are all newer than that has no previous snapshot.
        var previousSnapshots = await _dbContext.GovernanceSnapshots.AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId) && s.CalculatedAt <= oneWeekAgo)
            .GroupBy(s => s.ApiSpecificationId)
            .Select(g => g.OrderByDescending(s => s.CalculatedAt).First())
            .ToListAsync(cancellationToken);

        // Build per-spec summaries
        var specSummaries = new List<SpecScoreSummaryDto>();
        foreach (var spec in specs)
        {
            var snapshot = snapshots.FirstOrDefault(s => s.ApiSpecificationId == spec.Id);
            var prevSnapshot = previousSnapshots.FirstOrDefault(s => s.ApiSpecificationId == spec.Id);
            // Trend is the raw difference of overall scores, e.g. 82 now and 75 a week ago give 7
            // and "up"; a missing snapshot on either side gives 0.
            var trend = snapshot != null && prevSnapshot != null
                ? snapshot.OverallScore - prevSnapshot.OverallScore
                : 0;

            // A spec with no snapshot still gets a summary, with zero scores and a null
            // CalculatedAt, and that null is what keeps it out of the aggregates below.
            specSummaries.Add(new SpecScoreSummaryDto(
                SpecPublicId: spec.PublicId,
                SpecName: spec.Name,
                OverallScore: snapshot?.OverallScore ?? 0,
                StyleGuideScore: snapshot?.StyleGuideScore ?? 0,
                DocumentationScore: snapshot?.DocumentationScore ?? 0,
                SecurityScore: snapshot?.SecurityScore ?? 0,
                ConsistencyScore: snapshot?.ConsistencyScore ?? 0,
                EndpointCount: endpointCounts.GetValueOrDefault(spec.Id, 0),
                TrendPercentage: trend,
                TrendDirection: GetTrendDirection(trend),
                CalculatedAt: snapshot?.CalculatedAt));
        }

        // Compute org aggregates
        var scoredSpecs = specSummaries.Where(s => s.CalculatedAt.HasValue).ToList();

        // Specs exist but none has been scored, so the real spec count is reported with every
        // score at zero.
        if (scoredSpecs.Count == 0)
        {
            return new OrgGovernanceScoreDto(
                0, 0, "stable",
                specs.Count,
                0, 0, 0,
                0, 0,
                0, 0,
                specSummaries);
        }

        // Weighted average: endpoint-weighted
        var totalEndpoints = scoredSpecs.Sum(s => Math.Max(1, s.EndpointCount));
        // Each spec is weighted by its endpoint count, floored at 1, e.g. scores 80 with 3
        // endpoints and 60 with 0 endpoints give weights 3 and 1, so (240 + 60) / 4 = 75.
        var overallScore = (int)Math.Round(
            scoredSpecs.Sum(s => (double)s.OverallScore * Math.Max(1, s.EndpointCount) / totalEndpoints));

        // Highest, median, lowest by score
        var sorted = scoredSpecs.Select(s => s.OverallScore).OrderBy(s => s).ToList();
        var lowest = sorted.First();
        var highest = sorted.Last();
        // Count / 2 picks the upper middle for an even count without averaging, e.g. [50, 70, 90,
        // 95] gives 90.
        var median = sorted[sorted.Count / 2];

        // Category averages
        var avgStyle = (int)Math.Round(scoredSpecs.Average(s => s.StyleGuideScore));
        // Category averages are unweighted, and Math.Round uses banker's rounding by default, so
        // 72.5 becomes 72.
        var avgDocs = (int)Math.Round(scoredSpecs.Average(s => s.DocumentationScore));
        var avgSec = (int)Math.Round(scoredSpecs.Average(s => s.SecurityScore));
        var avgCon = (int)Math.Round(scoredSpecs.Average(s => s.ConsistencyScore));

        // Org trend: compare overall weighted score vs average score from 1 week ago
        var allPreviousSnapshots = previousSnapshots;
        // The baseline is the plain average of previous snapshots while the current score is
        // endpoint-weighted; with no previous snapshots the baseline equals the current score,
        // giving a delta of 0 and "stable".
        var orgTrend = allPreviousSnapshots.Count > 0
            ? (int)Math.Round(allPreviousSnapshots.Average(s => (double)s.OverallScore))
            : overallScore;
        var trendDelta = overallScore - orgTrend;

        return new OrgGovernanceScoreDto(
            overallScore,
            trendDelta,
            GetTrendDirection(trendDelta),
            specs.Count,
            lowest,
            highest,
            median,
            avgStyle,
            avgDocs,
            avgSec,
            avgCon,
            specSummaries);
    }

    /// <summary>
    /// Maps the sign of a difference to its direction label.
    /// </summary>
    private static string GetTrendDirection(int trend) =>
        trend > 0 ? "up" : trend < 0 ? "down" : "stable";

    /// <summary>
    /// Used when the org has no projects or no specifications, so the spec count is zero as well.
    /// </summary>
    private static OrgGovernanceScoreDto EmptyResult() =>
        new(
            0, 0, "stable",
            0,
            0, 0, 0,
            0, 0,
            0, 0,
            []);
}
