/*
 * Builds a breaking-change trend report for one organization over a period ending now. It loads
 * the organization's non-deleted projects, then their non-deleted API specifications, then
 * governance snapshots for the current window and for the equally long window just before it.
 * Current snapshots are summed per calendar day, in total and per specification for the top five.
 * The previous window's totals drive the overall percentage change and each specification's
 * direction. With no projects or specifications, a zero report with empty lists comes back.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangeTrends;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

public class GetBreakingChangeTrendsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetBreakingChangeTrendsQuery, BreakingChangeTrendDto>
{
    public async Task<BreakingChangeTrendDto> Handle(
        GetBreakingChangeTrendsQuery request,
        CancellationToken cancellationToken)
    {
        // The period's numeric value is used as a day count: 30 gives from = now minus 30 days and
        // previousFrom = now minus 60 days.
        var periodDays = (int)request.Period;
        var to = DateTime.UtcNow;
        var from = to.AddDays(-periodDays);
        var previousFrom = from.AddDays(-periodDays);

        var projectIds = await projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        if (projectIds.Count == 0)
        {
            return EmptyResult(from, to);
        }

        var specs = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id, s.PublicId, s.Name })
            .ToListAsync(cancellationToken);

        if (specs.Count == 0)
        {
            return EmptyResult(from, to);
        }

        var specIds = specs.Select(s => s.Id).ToList();

        var governanceSnapshots = await dbContext.GovernanceSnapshots
            .AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId)
                        && s.CalculatedAt >= from
                        && s.CalculatedAt <= to)
            .Select(s => new
            {
                s.ApiSpecificationId,
                s.CalculatedAt,
                s.BreakingChangeCount
            })
            .ToListAsync(cancellationToken);

        // The upper bound is exclusive, so a snapshot taken exactly at from is counted only in the
        // current window.
        var previousSnapshots = await dbContext.GovernanceSnapshots
            .AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId)
                        && s.CalculatedAt >= previousFrom
                        && s.CalculatedAt < from)
            .Select(s => new
            {
                s.ApiSpecificationId,
                s.BreakingChangeCount
            })
            .ToListAsync(cancellationToken);

        var dataPoints = new List<TrendDataPoint>();
        // Covers every calendar date from the start date through today inclusive, so a 7-day
        // period yields 8 points, and days without snapshots get a count of 0.
        for (var day = DateOnly.FromDateTime(from); day <= DateOnly.FromDateTime(to); day = day.AddDays(1))
        {
            var dayStart = day.ToDateTime(TimeOnly.MinValue);
            var dayEnd = day.AddDays(1).ToDateTime(TimeOnly.MinValue);

            var count = governanceSnapshots
                .Where(s => s.CalculatedAt >= dayStart && s.CalculatedAt < dayEnd)
                .Sum(s => s.BreakingChangeCount);

            dataPoints.Add(new TrendDataPoint(day, count));
        }

        var totalBreakingChanges = governanceSnapshots.Sum(s => s.BreakingChangeCount);
        var previousTotal = previousSnapshots.Sum(s => s.BreakingChangeCount);

        // Null when the previous window has no snapshots at all. For example, a previous total of
        // 20 and a current total of 25 gives 25. A previous total of 0 gives 100 if there are any
        // current changes, otherwise 0.
        int? changePercent = previousSnapshots.Count > 0
            ? previousTotal > 0
                ? (int)Math.Round(((double)totalBreakingChanges - previousTotal) / previousTotal * 100)
                : totalBreakingChanges > 0 ? 100 : 0
            : null;

        // A null changePercent matches neither pattern and falls through to stable.
        var trendDirection = changePercent switch
        {
            > 0 => "up",
            < 0 => "down",
            _ => "stable"
        };

        // Only specifications with snapshots in the current window can appear, ranked by their
        // summed count. ToList ends the ranking before each one is looked up in specs and compared
        // with its own previous total.
        var topSpecs = governanceSnapshots
            .GroupBy(s => s.ApiSpecificationId)
            .Select(g => new { SpecId = g.Key, Total = g.Sum(s => s.BreakingChangeCount) })
            .OrderByDescending(x => x.Total)
            .Take(5)
            .ToList()
            .Select(sc =>
            {
                var spec = specs.First(s => s.Id == sc.SpecId);
                var prevCount = previousSnapshots
                    .Where(s => s.ApiSpecificationId == sc.SpecId)
                    .Sum(s => s.BreakingChangeCount);

                // When the previous window has no snapshots for any specification, every entry is
                // stable. A specification with a previous total of 0 is up only if it has current
                // changes.
                var specTrend = previousSnapshots.Count == 0
                    ? "stable"
                    : prevCount > 0
                        ? sc.Total > prevCount ? "up"
                            : sc.Total < prevCount ? "down" : "stable"
                        : sc.Total > 0 ? "up" : "stable";

                return new SpecBreakingChangeSummary(spec.PublicId, spec.Name, sc.Total, specTrend);
            })
            .ToList();

        return new BreakingChangeTrendDto(
            from, to, totalBreakingChanges, changePercent,
            trendDirection, dataPoints, topSpecs
        );
    }

    /// <summary>
    /// The window dates still reflect the requested period even though nothing was measured.
    /// </summary>
    private static BreakingChangeTrendDto EmptyResult(DateTime from, DateTime to)
    {
        return new BreakingChangeTrendDto(
            from, to, 0, null, "stable",
            Array.Empty<TrendDataPoint>(),
            Array.Empty<SpecBreakingChangeSummary>()
        );
    }
}
