/*
 * On host startup, registers PortalAnalyticsRetentionJob as a recurring Hangfire job under a fixed
 * key with a UTC time zone. AddOrUpdate with that key replaces any earlier schedule for the job
 * rather than duplicating it. The log line echoes the cron text, so it has to be edited together
 * with the expression.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

public sealed class PortalAnalyticsRetentionScheduler : IHostedService
{
    private const string JobKey = "documentation-portal-analytics-retention-daily";
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<PortalAnalyticsRetentionScheduler> _logger;

    public PortalAnalyticsRetentionScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<PortalAnalyticsRetentionScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _recurringJobManager.AddOrUpdate<PortalAnalyticsRetentionJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "7 4 * * *", // Daily at 04:07 UTC
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 7 4 * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The recurring job is left registered in Hangfire's storage after the host stops.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
