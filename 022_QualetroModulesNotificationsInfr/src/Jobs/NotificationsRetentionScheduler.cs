/*
 * Registers a recurring Hangfire job at host startup that runs
 * NotificationsRetentionJob.ExecuteAsync once a day at 03:17 UTC. AddOrUpdate with the fixed
 * JobKey replaces any existing definition, so restarts do not create duplicates. StopAsync does
 * nothing.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Notifications.Infrastructure.Jobs;

public sealed class NotificationsRetentionScheduler : IHostedService
{
    private const string JobKey = "notifications-retention-daily";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<NotificationsRetentionScheduler> _logger;

    public NotificationsRetentionScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<NotificationsRetentionScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Hangfire resolves the job class for each run and substitutes its own token for the
        // CancellationToken.None placeholder. That token is what DeleteInBatchesAsync checks
        // between batches.
        _recurringJobManager.AddOrUpdate<NotificationsRetentionJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "17 3 * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation("Registered recurring Hangfire job '{JobKey}' (cron: 17 3 * * *, UTC)", JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
