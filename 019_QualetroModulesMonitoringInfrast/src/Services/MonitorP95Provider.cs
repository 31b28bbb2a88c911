using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// P95 response-time-per-monitor için SQL Server <c>PERCENTILE_CONT</c>
/// üzerinden ölçen provider. SQLite test ortamında fallback eksiktir;
/// bu provider integration-only.
/// </summary>
public class MonitorP95Provider : IMonitorP95Provider
{
    private readonly MonitoringDbContext _dbContext;

    public MonitorP95Provider(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyDictionary<long, double>> GetP95ForProjectAsync(
        long organizationId,
        long projectId,
        DateTime since,
        CancellationToken ct = default)
    {
        // DISTINCT collapses the window rows to one per monitor, since PERCENTILE_CONT here is a
        // window function and repeats P95 on every check row; interpolated values become SQL
        // parameters.
        // PERCENTILE_CONT is SQL Server's; on another provider (the SQLite stand-in) the same
        // continuous percentile is taken in memory over the same checks.
        if (_dbContext.Database.ProviderName != "Microsoft.EntityFrameworkCore.SqlServer")
        {
            var times = await _dbContext.MonitorChecks
                .Where(c => c.OrganizationId == organizationId && c.ExecutedAt >= since && c.IsSuccess
                    && _dbContext.Monitors.Any(m => m.Id == c.MonitorId && m.ProjectId == projectId && !m.IsDeleted))
                .Select(c => new { c.MonitorId, c.ResponseTimeMs })
                .ToListAsync(ct);
            return times.GroupBy(c => c.MonitorId).ToDictionary(g => g.Key, g =>
            {
                var sorted = g.Select(c => (double)c.ResponseTimeMs).Order().ToArray();
                var rank = 0.95 * (sorted.Length - 1);
                var low = (int)Math.Floor(rank);
                return sorted[low] + (rank - low) * (sorted[Math.Min(low + 1, sorted.Length - 1)] - sorted[low]);
            });
        }

        var rows = await _dbContext.Database
            .SqlQuery<MonitorP95Row>($"""
                SELECT t.MonitorId, t.P95
                FROM (
                    SELECT DISTINCT c.MonitorId,
                        PERCENTILE_CONT(0.95) WITHIN GROUP (ORDER BY c.ResponseTimeMs)
                            OVER (PARTITION BY c.MonitorId) AS P95
                    FROM [monitoring].[MonitorChecks] c
                    WHERE c.OrganizationId = {organizationId}
                      AND c.ExecutedAt >= {since}
                      AND c.IsSuccess = 1
                      AND c.MonitorId IN (
                          SELECT m.Id FROM [monitoring].[Monitors] m
                          WHERE m.ProjectId = {projectId} AND m.IsDeleted = 0)
                ) AS t
                """)
            .ToListAsync(ct);

        // Monitors with no successful checks since the cutoff are absent from the result, not
        // zero.
        return rows.ToDictionary(r => r.MonitorId, r => r.P95);
    }

    private sealed class MonitorP95Row
    {
        /// <summary>
        /// Property names must match the SQL column aliases MonitorId and P95 for SqlQuery to map
        /// them.
        /// </summary>
        public long MonitorId { get; set; }
        public double P95 { get; set; }
    }
}
