using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// A hosted service that registers the daily apidesign deprecation
/// usage aggregation job with Hangfire.
/// </summary>
/// <remarks>
/// Runs once on host startup to register the recurring job. The actual aggregation
/// is executed by Hangfire according to the CRON schedule (daily at 04:11 UTC).
/// </remarks>
public sealed class DeprecationUsageAggregationScheduler : IHostedService
{
    /// <summary>
    /// Changing this key registers a second recurring job; the one under the old key stays
    /// scheduled in Hangfire storage until removed.
    /// </summary>
    private const string JobKey = "apidesign-deprecation-usage-aggregation-daily";
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<DeprecationUsageAggregationScheduler> _logger;

    public DeprecationUsageAggregationScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<DeprecationUsageAggregationScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // AddOrUpdate is keyed, so running this on every startup replaces the existing schedule
        // rather than duplicating it.
        _recurringJobManager.AddOrUpdate<DeprecationUsageAggregationJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "11 4 * * *", // Daily at 04:11 UTC
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 11 4 * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing to undo on shutdown: the recurring job lives in Hangfire storage and keeps
        // running after this host stops.
        return Task.CompletedTask;
    }
}
