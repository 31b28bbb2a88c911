using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Executes the actual cleanup of old <see cref="Domain.Entities.MonitorCheck"/> rows: per-project
/// cutoff resolution, batched deletion and per-project logging.
/// </summary>
public class MonitorCheckRetentionService : IMonitorCheckRetentionService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MonitorCheckRetentionService> _logger;
    private readonly int _fallbackRetentionDays;

    /// <summary>
    /// Batch size for deletions. Splitting the work into ~1000-row chunks keeps each
    /// statement's timeout / lock window small and lets other writers interleave.
    /// </summary>
    private const int BatchSize = 1000;

    public MonitorCheckRetentionService(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<MonitorCheckRetentionService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        // Used for any monitored project with no MonitoringSettings row; defaults to 30 days when
        // the key is absent.
        _fallbackRetentionDays = configuration.GetValue("Monitoring:RetentionDays", 30);
    }

    public async Task CleanupOldChecksAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();

        // Only projects with at least one non-deleted monitor are cleaned, so checks belonging to
        // projects whose monitors are all deleted are left in place.
        var projectIdsWithMonitors = await dbContext.Monitors
            .AsNoTracking()
            .Where(m => !m.IsDeleted)
            .Select(m => m.ProjectId)
            .Distinct()
            .ToListAsync(ct);

        if (projectIdsWithMonitors.Count == 0)
        {
            _logger.LogInformation("Monitor check retention cleanup skipped: no monitored projects.");
            return;
        }

        // Loaded once for all projects, so the loop does no per-project settings query.
        var settingsByProject = await dbContext.MonitoringSettings
            .AsNoTracking()
            .Where(s => projectIdsWithMonitors.Contains(s.ProjectId))
            .ToDictionaryAsync(s => s.ProjectId, s => s.RetentionDays, ct);

        var grandTotalDeleted = 0;

        foreach (var projectId in projectIdsWithMonitors)
        {
            // Cancellation stops before the next project; projects already processed keep their
            // deletions and are still counted in the final log.
            if (ct.IsCancellationRequested)
                break;

            var retentionDays = settingsByProject.TryGetValue(projectId, out var days)
                ? days
                : _fallbackRetentionDays;

            // Cutoff is relative to the moment this project is reached, e.g. 30 days gives now
            // minus 30 days; checks executed exactly at the cutoff are kept.
            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);

            var monitorIds = await dbContext.Monitors
                .AsNoTracking()
                .Where(m => m.ProjectId == projectId && !m.IsDeleted)
                .Select(m => m.Id)
                .ToListAsync(ct);

            if (monitorIds.Count == 0)
                continue;

            var projectDeleted = 0;
            int batchDeleted;

            // Oldest rows go first; a batch of exactly 1000 triggers one more round, which may
            // delete zero rows and end the loop.
            do
            {
                // ExecuteDeleteAsync requires an IQueryable expression and runs as a single
                // SQL DELETE — no row-by-row entity materialization. The Take() limit caps
                // each round's scope; repeat until a batch deletes fewer than BatchSize rows
                // (signaling the table is clean for this project) or the caller cancels.
                batchDeleted = await dbContext.MonitorChecks
                    .Where(c => monitorIds.Contains(c.MonitorId) && c.ExecutedAt < cutoffDate)
                    .OrderBy(c => c.ExecutedAt)
                    .Take(BatchSize)
                    .ExecuteDeleteAsync(ct);

                projectDeleted += batchDeleted;
            } while (batchDeleted == BatchSize && !ct.IsCancellationRequested);

            grandTotalDeleted += projectDeleted;

            _logger.LogInformation(
                "Project {ProjectId}: deleted {Deleted} checks older than {CutoffDate} ({RetentionDays}d retention)",
                projectId,
                projectDeleted,
                cutoffDate,
                retentionDays);
        }

        _logger.LogInformation(
            "Monitor check retention cleanup completed across {ProjectCount} project(s). Total deleted: {Total}",
            projectIdsWithMonitors.Count,
            grandTotalDeleted);
    }
}
