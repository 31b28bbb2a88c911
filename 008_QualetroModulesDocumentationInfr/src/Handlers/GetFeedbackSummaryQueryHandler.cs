/*
 * Builds a helpfulness summary of reader feedback for one documentation set over a recent window
 * of days. It resolves the project, checks that the documentation belongs to it, then runs several
 * queries over the same filtered feedback set: overall counts, per-day counts, and counts per
 * target (page, spec snapshot and endpoint). Page and snapshot details are loaded in two batch
 * queries and joined in memory, and the targets are ranked into top-five and bottom-five lists by
 * positive share.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetFeedbackSummary;
using Qualetro.Modules.Documentation.Application.Queries.GetPageFeedback;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetFeedbackSummaryQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetFeedbackSummaryQuery, FeedbackSummaryResult>
{
    public async Task<FeedbackSummaryResult> Handle(
        GetFeedbackSummaryQuery request,
        CancellationToken cancellationToken)
    {
        // Resolve project and documentation
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only a non-deleted documentation under the resolved project matches, so a public id from
        // another project is reported as not found rather than leaking data; only the internal Id
        // is fetched.
        var documentation = await dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // The cutoff keeps the current time of day, so with DaysBack 7 it is exactly seven days
        // before now, not midnight.
        var cutoffDate = DateTime.UtcNow.AddDays(-request.DaysBack);

        // Base query: all feedback in the time range
        var baseQuery = dbContext.PageFeedbacks.AsNoTracking()
            .Where(f => f.DocumentationId == documentation.Id && f.CreatedAt >= cutoffDate);

        // Summary counts
        var countResult = await baseQuery
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Positive = g.Count(f => f.IsPositive),
                Negative = g.Count(f => !f.IsPositive)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Grouping by a constant produces no group when no feedback matches, so countResult is
        // null and every count falls back to 0.
        var total = countResult?.Total ?? 0;
        var positive = countResult?.Positive ?? 0;
        var negative = countResult?.Negative ?? 0;
        // The percentage is rounded to one decimal, e.g. 7 positive of 9 gives 77.77… and then
        // 77.8; a zero total yields 0 instead of dividing by zero.
        var helpfulRate = total > 0 ? Math.Round((double)positive / total * 100, 1) : 0;

        // Daily trends
        var dailyTrends = await baseQuery
            .GroupBy(f => f.CreatedAt.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyFeedbackTrend(
                g.Key,
                g.Count(f => f.IsPositive),
                g.Count(f => !f.IsPositive)))
            .ToListAsync(cancellationToken);

        // Feedback counts per page, spec and endpoint
        var rankingData = await baseQuery
            .GroupBy(f => new { f.DocPageId, f.ApiSpecSnapshotId, f.EndpointMethod, f.EndpointPath })
            .Select(g => new
            {
                DocPageId = g.Key.DocPageId,
                ApiSpecSnapshotId = g.Key.ApiSpecSnapshotId,
                g.Key.EndpointMethod,
                g.Key.EndpointPath,
                PositiveCount = g.Count(f => f.IsPositive),
                NegativeCount = g.Count(f => !f.IsPositive),
                TotalCount = g.Count()
            })
            .ToListAsync(cancellationToken);

        // Batch-load page and snapshot details to avoid N+1
        var pageIds = rankingData.Where(r => r.DocPageId.HasValue).Select(r => r.DocPageId!.Value).ToList();
        // These id lists feed the Contains filters below, so details for all targets load in one
        // query per table.
        var snapshotIds = rankingData.Where(r => r.ApiSpecSnapshotId.HasValue).Select(r => r.ApiSpecSnapshotId!.Value).ToList();

        var pages = await dbContext.DocPages.AsNoTracking()
            .Where(p => pageIds.Contains(p.Id))
            .Select(p => new { p.Id, p.PublicId, p.Title, p.Slug })
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        var snapshots = await dbContext.ApiSpecSnapshots.AsNoTracking()
            .Where(s => snapshotIds.Contains(s.Id))
            .Select(s => new { s.Id, s.PublicId, s.SpecName })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var rankings = rankingData.Select(r =>
        {
            // When a group carries both a page id and a snapshot id, the page branch wins. Groups
            // whose ids have no loaded row fall through to null and are dropped after the
            // projection.
            if (r.DocPageId.HasValue && pages.TryGetValue(r.DocPageId.Value, out var page))
            {
                return new PageFeedbackRanking(
                    page.PublicId,
                    page.Title,
                    page.Slug,
                    FeedbackTargetKind.Page,
                    null,
                    r.PositiveCount,
                    r.NegativeCount,
                    r.TotalCount);
            }

            if (r.ApiSpecSnapshotId.HasValue && snapshots.TryGetValue(r.ApiSpecSnapshotId.Value, out var snapshot))
            {
                // A group with an endpoint path is titled by method and path, such as "GET
                // /users", and is marked as an endpoint; without a path it stands for the spec as
                // a whole.
                var title = r.EndpointPath is not null
                    ? $"{r.EndpointMethod} {r.EndpointPath}"
                    : snapshot.SpecName;
                var kind = r.EndpointPath is not null
                    ? FeedbackTargetKind.ApiEndpoint
                    : FeedbackTargetKind.ApiIndex;

                return new PageFeedbackRanking(
                    snapshot.PublicId,
                    title,
                    null,
                    kind,
                    snapshot.SpecName,
                    r.PositiveCount,
                    r.NegativeCount,
                    r.TotalCount);
            }

            return null;
        }).Where(r => r is not null).Cast<PageFeedbackRanking>().ToList();

        // Only targets with at least two responses qualify. They are sorted by positive share,
        // with ties going to the higher total: 3 of 3 (1.0) ranks above 9 of 10 (0.9), and among
        // two at 1.0 a total of 4 comes before a total of 2.
        var mostHelpful = rankings
            .Where(r => r.TotalCount >= 2)
            .OrderByDescending(r => (double)r.PositiveCount / r.TotalCount)
            .ThenByDescending(r => r.TotalCount)
            .Take(5)
            .ToList();

        // The same filter is sorted the opposite way, so when fewer than ten targets qualify, one
        // target can appear in both lists.
        var leastHelpful = rankings
            .Where(r => r.TotalCount >= 2)
            .OrderBy(r => (double)r.PositiveCount / r.TotalCount)
            .ThenByDescending(r => r.TotalCount)
            .Take(5)
            .ToList();

        return new FeedbackSummaryResult(
            total, positive, negative, helpfulRate,
            dailyTrends, mostHelpful, leastHelpful);
    }
}
