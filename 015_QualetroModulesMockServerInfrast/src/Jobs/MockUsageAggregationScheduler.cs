/*
 * Registers a Hangfire recurring job when the host starts, which calls
 * MockUsageAggregationJob.ExecuteAsync every day at 02:29 UTC, and then logs it. Because
 * AddOrUpdate is keyed by JobKey, restarts overwrite the schedule rather than duplicating it. Its
 * key and time differ from the request-log retention scheduler's, so the two daily jobs stay
 * separate.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.MockServer.Infrastructure.Jobs;

/// <summary>
/// Registers the daily <see cref="MockUsageAggregationJob"/> with Hangfire on application startup.
/// </summary>
public sealed class MockUsageAggregationScheduler : IHostedService
{
    /// <summary>
    /// This key names the recurring job in Hangfire storage, and changing it would leave the old
    /// entry still scheduled.
    /// </summary>
    private const string JobKey = "mockserver-usage-aggregation-daily";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<MockUsageAggregationScheduler> _logger;

    public MockUsageAggregationScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<MockUsageAggregationScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Run daily at 02:29 UTC.
        _recurringJobManager.AddOrUpdate<MockUsageAggregationJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "29 2 * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 29 2 * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Has nothing to undo, because the recurring job remains registered after shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
