/*
 * Registers DeprecationSunsetReminderJob with Hangfire at host startup to run at minute 53 of
 * every hour, UTC. Because it uses a fixed key, each startup updates the same schedule rather than
 * adding another, and StopAsync leaves the registration in place.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

public sealed class DeprecationSunsetReminderScheduler : IHostedService
{
    /// <summary>
    /// Changing this key registers a separate job and leaves the old one scheduled.
    /// </summary>
    private const string JobKey = "apidesign-deprecation-sunset-reminder-hourly";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<DeprecationSunsetReminderScheduler> _logger;

    public DeprecationSunsetReminderScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<DeprecationSunsetReminderScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Hangfire stores this expression and invokes it later, so no startup token is captured.
        _recurringJobManager.AddOrUpdate<DeprecationSunsetReminderJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            // Every hour at :53.
            "53 * * * *",
            new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Utc
            });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 53 * * * *, UTC)", JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
