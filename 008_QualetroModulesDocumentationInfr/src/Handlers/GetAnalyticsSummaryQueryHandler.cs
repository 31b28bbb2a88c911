/*
 * Builds a portal analytics summary for one documentation set over a trailing window of days. It
 * resolves the project, checks that the documentation belongs to it and is not soft-deleted, then
 * runs aggregate queries over page-view and search rows dated on or after a cutoff. View totals, a
 * daily trend, the ten most viewed pages or endpoints, and the ten most frequent and zero-result
 * search terms are combined into one result.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetAnalyticsSummary;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetAnalyticsSummaryQueryHandler : IQueryHandler<GetAnalyticsSummaryQuery, AnalyticsSummaryResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetAnalyticsSummaryQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<AnalyticsSummaryResult> Handle(GetAnalyticsSummaryQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        // The project id scopes this lookup, so a documentation public id from another project
        // matches nothing.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing, deleted or other-project documentation all produce the same not-found error.
        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // With DaysBack 7 the cutoff is the UTC date seven days back, and the >= filters include
        // that day, so up to eight calendar days are counted.
        var cutoffDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-request.DaysBack));

        // This query is only composed here; each await below sends its own database query with the
        // same filter.
        var viewsQuery = _dbContext.PortalPageViews
            .AsNoTracking()
            .Where(v => v.DocumentationId == documentation.Id && v.ViewDate >= cutoffDate);

        var totalViews = await viewsQuery.SumAsync(v => v.ViewCount, cancellationToken);
        // Stored per-row unique counts are added up, so a visitor recorded on several days or
        // pages is counted once per row.
        var uniqueVisitors = await viewsQuery.SumAsync(v => v.UniqueVisitors, cancellationToken);

        var dailyGroups = await viewsQuery
            .GroupBy(v => v.ViewDate)
            .Select(g => new { Date = g.Key, Views = g.Sum(v => v.ViewCount), Unique = g.Sum(v => v.UniqueVisitors) })
            .OrderBy(x => x.Date)
            .ToListAsync(cancellationToken);

        // The DateOnly to midnight DateTime conversion runs in memory after the grouped rows are
        // loaded.
        var dailyTrend = dailyGroups
            .Select(x => new DailyViewsTrend(x.Date.ToDateTime(TimeOnly.MinValue), x.Views, x.Unique))
            .ToList();

        // Grouping on page, snapshot and endpoint together ranks each endpoint of a snapshot
        // separately from the others.
        var topPageGroups = await viewsQuery
            .GroupBy(v => new { v.DocPageId, v.ApiSpecSnapshotId, v.EndpointMethod, v.EndpointPath })
            .Select(g => new
            {
                g.Key.DocPageId,
                g.Key.ApiSpecSnapshotId,
                g.Key.EndpointMethod,
                g.Key.EndpointPath,
                TotalViews = g.Sum(v => v.ViewCount),
                UniqueVisitors = g.Sum(v => v.UniqueVisitors)
            })
            .OrderByDescending(r => r.TotalViews)
            .Take(10)
            .ToListAsync(cancellationToken);

        // Resolve page / snapshot names in two batched queries instead of one per row.
        var pageIds = topPageGroups.Where(r => r.DocPageId.HasValue).Select(r => r.DocPageId!.Value).ToList();
        // Ids are collected so names for the top rows are fetched in one query per table, not one
        // per row.
        var snapshotIds = topPageGroups.Where(r => r.ApiSpecSnapshotId.HasValue).Select(r => r.ApiSpecSnapshotId!.Value).Distinct().ToList();

        var pages = await _dbContext.DocPages.AsNoTracking()
            .Where(p => pageIds.Contains(p.Id))
            .Select(p => new { p.Id, p.PublicId, p.Title, p.Slug })
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        var snapshots = await _dbContext.ApiSpecSnapshots.AsNoTracking()
            .Where(s => snapshotIds.Contains(s.Id))
            .Select(s => new { s.Id, s.PublicId, s.SpecName })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var topPages = topPageGroups
            .Select(r =>
            {
                // Rows with a page id become page entries; any other row is read as a snapshot
                // row.
                if (r.DocPageId.HasValue)
                {
                    // A row whose page or snapshot is not found is dropped, so fewer than ten top
                    // pages may be returned.
                    if (!pages.TryGetValue(r.DocPageId.Value, out var page)) return null;
                    return new TopPageResult(page.PublicId, page.Title, page.Slug, r.TotalViews, r.UniqueVisitors);
                }

                if (!snapshots.TryGetValue(r.ApiSpecSnapshotId!.Value, out var snapshot)) return null;
                // An endpoint row is labelled with its method and path, for example "GET /pets";
                // otherwise the spec name is used.
                var label = r.EndpointPath is not null ? $"{r.EndpointMethod} {r.EndpointPath}" : snapshot.SpecName;
                return new TopPageResult(snapshot.PublicId, label, null, r.TotalViews, r.UniqueVisitors);
            })
            .Where(r => r is not null)
            .Select(r => r!)
            .ToList();

        var searchesQuery = _dbContext.PortalSearchQueries
            .AsNoTracking()
            .Where(q => q.DocumentationId == documentation.Id && q.SearchDate >= cutoffDate);

        // MaxResults keeps the highest result count recorded for the term within the window.
        var topSearches = await searchesQuery
            .GroupBy(q => q.SearchTerm)
            .Select(g => new { Term = g.Key, SearchCount = g.Sum(q => q.SearchCount), MaxResults = g.Max(q => q.ResultCount) })
            .OrderByDescending(r => r.SearchCount)
            .Take(10)
            .ToListAsync(cancellationToken);

        var topSearchResults = topSearches
            .Select(r => new SearchTermResult(r.Term, r.SearchCount, r.MaxResults))
            .ToList();

        // Rows are filtered before grouping, so a term that returned results on some days still
        // appears, counting only its zero-result searches.
        var zeroResult = await searchesQuery
            .Where(q => q.ResultCount == 0)
            .GroupBy(q => q.SearchTerm)
            .Select(g => new { Term = g.Key, SearchCount = g.Sum(q => q.SearchCount) })
            .OrderByDescending(r => r.SearchCount)
            .Take(10)
            .ToListAsync(cancellationToken);

        // The result count is set to 0 here because every row in these groups had zero results.
        var zeroResultSearches = zeroResult
            .Select(r => new SearchTermResult(r.Term, r.SearchCount, 0))
            .ToList();

        return new AnalyticsSummaryResult(
            totalViews,
            uniqueVisitors,
            dailyTrend,
            topPages,
            topSearchResults,
            zeroResultSearches);
    }
}
