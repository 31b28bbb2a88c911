/*
 * Registers a Hangfire recurring job at host startup so the monitor check retention cleanup runs
 * daily at 04:00 UTC. Stopping the host leaves the schedule in place.
 */
using Hangfire;
using Hangfire.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Infrastructure.Services;

namespace Qualetro.Modules.Monitoring.Infrastructure.Jobs;

public sealed class MonitorCheckRetentionScheduler : IHostedService
{
    /// <summary>
    /// AddOrUpdate keys on this fixed id, so each startup replaces the existing schedule instead of
    /// adding a second one.
    /// </summary>
    private const string JobKey = "monitor-check-retention";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<MonitorCheckRetentionScheduler> _logger;

    public MonitorCheckRetentionScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<MonitorCheckRetentionScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Hangfire stores this call and resolves the service when the job fires, so the startup
        // token is not captured. The UTC time zone keeps the run at 04:00 whatever the server's
        // zone.
        _recurringJobManager.AddOrUpdate<IMonitorCheckRetentionService>(
            recurringJobId: JobKey,
            methodCall: service => service.CleanupOldChecksAsync(CancellationToken.None),
            cronExpression: Cron.Daily(hour: 4, minute: 0),
            options: new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: daily 04:00, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Hangfire owns the recurring schedule; this module just registers it on startup.
        return Task.CompletedTask;
    }
}
