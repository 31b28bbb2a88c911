using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Registers a recurring Hangfire job that fires the stale draft detection job
/// once per hour at minute 37 (offset to avoid pile-up at top-of-hour).
/// Called once at application startup (outside of a request context).
/// </summary>
public sealed class StaleDraftDetectionScheduler : IHostedService
{
    /// <summary>
    /// Fixed key so AddOrUpdate on every startup replaces the same recurring job instead of adding
    /// a duplicate; renaming it leaves the old job scheduled.
    /// </summary>
    private const string JobKey = "apidesign-stale-draft-detection-hourly";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<StaleDraftDetectionScheduler> _logger;

    public StaleDraftDetectionScheduler(IRecurringJobManager recurringJobManager, ILogger<StaleDraftDetectionScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        const string cron = "37 * * * *"; // minute 37 of every hour

        // Hangfire stores the job as an expression; CancellationToken.None is passed because the
        // startup token would not survive serialization into storage.
        _recurringJobManager.AddOrUpdate<StaleDraftDetectionJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            cron,
            new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Utc
            });

        _logger.LogInformation("Registered recurring Hangfire job '{JobKey}' (cron: 37 * * * *, UTC)", JobKey);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to undo: the recurring job stays in Hangfire storage after shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
