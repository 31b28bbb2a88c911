/*
 * Computes uptime statistics for one monitor over rolling 24-hour, 7-day, 30-day and 90-day
 * windows ending at the current UTC time. CalculateAsync loads the monitor's maintenance windows
 * for the 90-day range and builds a read-only query of checks. ExcludeMaintenanceWindows then adds
 * one filter per maintenance interval to that query. The filtered query is used twice: once for a
 * single grouped aggregate of totals and failures, and once for the sorted successful response
 * times of the last 24 hours. Incidents are counted separately, with no maintenance filtering.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public class UptimeCalculationService : IUptimeCalculationService
{
    // Cap on the number of maintenance intervals expanded per recurring window.
    private const int MaxMaintenanceIntervals = 500;

    private readonly MonitoringDbContext _dbContext;
    private readonly IMaintenanceWindowService _maintenanceWindowService;
    private readonly ILogger<UptimeCalculationService> _logger;

    public UptimeCalculationService(
        MonitoringDbContext dbContext,
        IMaintenanceWindowService maintenanceWindowService,
        ILogger<UptimeCalculationService> logger)
    {
        _dbContext = dbContext;
        _maintenanceWindowService = maintenanceWindowService;
        _logger = logger;
    }

    public async Task<UptimeStatsDto> CalculateAsync(long monitorId, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var since90d = now.AddDays(-90);
        var since30d = now.AddDays(-30);
        var since7d = now.AddDays(-7);
        var since24h = now.AddHours(-24);

        var windows = await _maintenanceWindowService.GetWindowsForMonitorInRangeAsync(monitorId, since90d, now, ct);

        var query = _dbContext.MonitorChecks
            .AsNoTracking()
            .Where(c => c.MonitorId == monitorId && c.ExecutedAt >= since90d);

        // Filtering here, before either query runs, means both the counts and the response-time
        // percentiles leave out maintenance periods.
        query = ExcludeMaintenanceWindows(query, windows, since90d, now, monitorId);

        // Grouping on a constant folds every row into one group, so all eight counts come back in
        // one database round trip; with no matching rows there is no group and the result is null.
        var aggregate = await query
            .GroupBy(_ => 1)
            .Select(g => new UptimeAggregate(
                Total24h: g.Sum(c => c.ExecutedAt >= since24h ? 1 : 0),
                Failed24h: g.Sum(c => c.ExecutedAt >= since24h && !c.IsSuccess ? 1 : 0),
                Total7d: g.Sum(c => c.ExecutedAt >= since7d ? 1 : 0),
                Failed7d: g.Sum(c => c.ExecutedAt >= since7d && !c.IsSuccess ? 1 : 0),
                Total30d: g.Sum(c => c.ExecutedAt >= since30d ? 1 : 0),
                Failed30d: g.Sum(c => c.ExecutedAt >= since30d && !c.IsSuccess ? 1 : 0),
                Total90d: g.Count(),
                Failed90d: g.Sum(c => !c.IsSuccess ? 1 : 0)))
            .FirstOrDefaultAsync(ct);

        // All-zero counts make CalculateUptime report 100 for every window.
        aggregate ??= new UptimeAggregate(0, 0, 0, 0, 0, 0, 0, 0);

        // Ascending order is required because Percentile indexes straight into the list.
        var responseTimes = await query
            .Where(c => c.IsSuccess && c.ExecutedAt >= since24h)
            .Select(c => c.ResponseTimeMs)
            .OrderBy(r => r)
            .ToListAsync(ct);

        var avgResponseTimeMs = responseTimes.Count > 0 ? responseTimes.Average() : 0;
        var p50ResponseTimeMs = Percentile(responseTimes, 50);
        var p95ResponseTimeMs = Percentile(responseTimes, 95);
        var p99ResponseTimeMs = Percentile(responseTimes, 99);

        // The number of incidents started in the last 90 days.
        var incidentCount = await _dbContext.Incidents
            .AsNoTracking()
            .Where(i => i.MonitorId == monitorId && i.StartedAt >= since90d)
            .CountAsync(ct);

        // Uptime percentages are rounded to four decimals and the average response time to two.
        return new UptimeStatsDto(
            Math.Round(CalculateUptime(aggregate.Total24h, aggregate.Failed24h), 4),
            Math.Round(CalculateUptime(aggregate.Total7d, aggregate.Failed7d), 4),
            Math.Round(CalculateUptime(aggregate.Total30d, aggregate.Failed30d), 4),
            Math.Round(CalculateUptime(aggregate.Total90d, aggregate.Failed90d), 4),
            Math.Round(avgResponseTimeMs, 2),
            p50ResponseTimeMs,
            p95ResponseTimeMs,
            p99ResponseTimeMs,
            aggregate.Total90d,
            aggregate.Failed90d,
            incidentCount);
    }

    private IQueryable<MonitorCheck> ExcludeMaintenanceWindows(
        IQueryable<MonitorCheck> checks,
        IReadOnlyList<MaintenanceWindow> windows,
        DateTime rangeStart,
        DateTime rangeEnd,
        long monitorId)
    {
        var intervals = new List<(DateTime Start, DateTime End)>();
        foreach (var w in windows)
        {
            if (w.IsRecurring)
            {
                // A recurring window without a cron expression or a duration cannot be expanded,
                // so it excludes nothing.
                if (string.IsNullOrEmpty(w.CronExpression) || !w.DurationMinutes.HasValue)
                    continue;

                // The cap bounds each recurring window on its own, so several windows together can
                // still exceed it.
                intervals.AddRange(CronHelper.ExpandOccurrencesInRange(
                    w.CronExpression,
                    w.DurationMinutes.Value,
                    rangeStart,
                    rangeEnd,
                    MaxMaintenanceIntervals));
            }
            else
            {
                intervals.Add((w.StartsAt, w.EndsAt));
            }
        }

        // Only the first 500 intervals are kept across all windows, so checks inside any dropped
        // interval stay in the counts.
        if (intervals.Count > MaxMaintenanceIntervals)
        {
            _logger.LogWarning(
                "Uptime maintenance exclusion for monitor {MonitorId} produced {Count} intervals, capping at {Cap}; surplus recurring occurrences will count as downtime.",
                monitorId, intervals.Count, MaxMaintenanceIntervals);
            intervals = intervals.Take(MaxMaintenanceIntervals).ToList();
        }

        foreach (var (start, end) in intervals)
        {
            var s = start;
            var e = end;
            // Each filter is ANDed onto the previous ones, so a check survives only if it lies
            // outside every interval; a check exactly at a start or end bound is excluded.
            checks = checks.Where(c => c.ExecutedAt < s || c.ExecutedAt > e);
        }

        return checks;
    }

    private static double CalculateUptime(int totalChecks, int failedChecks)
    {
        // With no checks, uptime is reported as 100 rather than dividing by zero.
        if (totalChecks == 0) return 100;

        // Example: 200 checks with 3 failed gives 197 / 200 * 100 = 98.5.
        return (double)(totalChecks - failedChecks) / totalChecks * 100;
    }

    private static double Percentile(List<long> sorted, double percentile)
    {
        if (sorted.Count == 0) return 0;

        // Nearest-rank method: for 10 values, p95 gives ceil(9.5) - 1 = 9, the largest value, and
        // p50 gives ceil(5) - 1 = 4, the fifth value; Math.Max keeps a zero percentile at index 0.
        var index = (int)Math.Ceiling(percentile / 100.0 * sorted.Count) - 1;
        return sorted[Math.Max(0, index)];
    }

    private sealed record UptimeAggregate(
        int Total24h,
        int Failed24h,
        int Total7d,
        int Failed7d,
        int Total30d,
        int Failed30d,
        int Total90d,
        int Failed90d);
}
