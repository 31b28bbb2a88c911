/*
 * Builds list-page statistics for the non-deleted monitors of one project: hourly sparkline
 * buckets, uptime, p95 response time, the start of the earliest open incident and the last failed
 * check of monitors in the Down state. Monitors are loaded first, and their internal ids drive
 * every later query: hourly check aggregates computed in the database, p95 values from the
 * provider, open incidents and per-monitor last-failure lookups. All the results are keyed by
 * internal id and merged per monitor, and only the public id is exposed in the returned items.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorListStats;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitorListStatsQueryHandler(
    MonitoringDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IMonitorP95Provider p95Provider
) : IQueryHandler<GetMonitorListStatsQuery, MonitorListStatsDto>
{
    /// <summary>
    /// Number of hourly buckets, counting the current partial hour, that make up the sparkline
    /// window.
    /// </summary>
    private const int BucketCount = 24;

    public async Task<MonitorListStatsDto> Handle(
        GetMonitorListStatsQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var monitors = await dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.ProjectId == projectId && !m.IsDeleted)
            .Select(m => new { m.Id, m.PublicId, m.CurrentStatus })
            .ToListAsync(cancellationToken);

        // A project with no monitors returns an empty list and skips every later query.
        if (monitors.Count == 0)
            return new MonitorListStatsDto([]);

        var monitorIds = monitors.Select(m => m.Id).ToList();

        var now = DateTime.UtcNow;
        // Truncates to the start of the current hour and steps back 23 hours, so bucket 23 is the
        // current hour. For example, at 14:37 UTC the anchor is 15:00 UTC on the previous day.
        var anchor = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc)
            .AddHours(-(BucketCount - 1));

        // Aggregation runs in the database per monitor and per calendar hour. Hours with no checks
        // produce no row, so a monitor's buckets can be sparse and have gaps in their indexes.
        var sparklineRows = await dbContext.MonitorChecks
            .AsNoTracking()
            .Where(c => monitorIds.Contains(c.MonitorId) && c.ExecutedAt >= anchor)
            .GroupBy(c => new { c.MonitorId, c.ExecutedAt.Date, c.ExecutedAt.Hour })
            .Select(g => new
            {
                g.Key.MonitorId,
                g.Key.Date,
                g.Key.Hour,
                Avg = g.Average(c => c.ResponseTimeMs),
                Total = g.Count(),
                Failed = g.Sum(c => c.IsSuccess ? 0 : 1),
            })
            .ToListAsync(cancellationToken);

        var bucketsByMonitor = sparklineRows
            .GroupBy(r => r.MonitorId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<SparklineBucketDto>)g
                    .Select(r =>
                    {
                        var bucketStart = r.Date.AddHours(r.Hour);
                        // Turns the hour into an offset from the anchor. With an anchor of 15:00
                        // yesterday, a bucket starting at 10:00 today gets index 19.
                        var bucketIndex = (int)(bucketStart - anchor).TotalHours;
                        return new
                        {
                            BucketIndex = bucketIndex,
                            AvgResponse = r.Avg,
                            Total = r.Total,
                            Failed = r.Failed,
                        };
                    })
                    .OrderBy(b => b.BucketIndex)
                    .Select(b => new SparklineBucketDto(
                        b.BucketIndex,
                        Math.Round(b.AvgResponse, 2),
                        b.Total,
                        b.Failed))
                    .ToList()
            );

        // The p95 values cover the same window, starting at the anchor, and are keyed by internal
        // monitor id.
        var p95ByMonitor = await p95Provider.GetP95ForProjectAsync(
            request.OrganizationId, projectId, anchor, cancellationToken);

        // Only unresolved incidents are used. If a monitor has several, DownSince is the earliest
        // start time.
        var incidents = await dbContext.Incidents
            .AsNoTracking()
            .Where(i => monitorIds.Contains(i.MonitorId) && i.ResolvedAt == null)
            .GroupBy(i => i.MonitorId)
            .Select(g => new { g.Key, DownSince = g.Min(i => i.StartedAt) })
            .ToDictionaryAsync(x => x.Key, x => x.DownSince, cancellationToken);

        // Only Down monitors are looked up, one query each, so the number of
        // round trips grows with the number of down monitors.
        var downMonitorIds = monitors
            .Where(m => m.CurrentStatus == MonitorStatus.Down)
            .Select(m => m.Id)
            .ToList();

        var lastFailureByMonitor = new Dictionary<long, (int? StatusCode, string ErrorMessage)>();
        foreach (var monitorId in downMonitorIds)
        {
            var lastFailure = await dbContext.MonitorChecks
                .AsNoTracking()
                .Where(c => c.MonitorId == monitorId && !c.IsSuccess)
                .OrderByDescending(c => c.ExecutedAt)
                .Select(c => new { c.StatusCode, c.ErrorMessage })
                .FirstOrDefaultAsync(cancellationToken);

            // A down monitor with no failed check gets no entry. Its lookup later yields a default
            // tuple whose status code and message are both null.
            if (lastFailure is not null)
                lastFailureByMonitor[monitorId] = (lastFailure.StatusCode, lastFailure.ErrorMessage!);
        }

        var items = monitors.Select(m =>
        {
            var buckets = bucketsByMonitor.GetValueOrDefault(m.Id) ?? [];
            // Uptime counts only checks inside the bucket window. For example, 200 checks with 3
            // failed give 98.5.
            var totalForUptime = buckets.Sum(b => b.TotalCount);
            var failedForUptime = buckets.Sum(b => b.FailedCount);
            // A monitor with no checks in the window has an empty bucket list and a null uptime
            // rather than 0 or 100.
            double? uptime = totalForUptime > 0
                ? Math.Round((totalForUptime - failedForUptime) / (double)totalForUptime * 100, 4)
                : null;

            var failure = lastFailureByMonitor.GetValueOrDefault(m.Id);

            return new MonitorStatsItemDto(
                MonitorId: m.PublicId,
                Uptime24h: uptime,
                P95ResponseTimeMs: p95ByMonitor.TryGetValue(m.Id, out var p95)
                    ? Math.Round(p95, 2)
                    : null,
                Buckets: buckets,
                LastFailureStatusCode: failure.StatusCode,
                LastFailureMessage: failure.ErrorMessage,
                DownSince: incidents.TryGetValue(m.Id, out var downSince) ? downSince : null
            );
        }).ToList();

        return new MonitorListStatsDto(items);
    }
}
