using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// A hosted service that registers the daily governance score calculation job and snapshot cleanup job with Hangfire.
/// </summary>
/// <remarks>
/// Runs once on host startup to register the recurring jobs. The actual calculation is executed
/// by Hangfire according to the CRON schedule (daily at 03:07 UTC for scoring, 03:37 UTC for cleanup).
/// </remarks>
public sealed class GovernanceScoreScheduler : IHostedService
{
    /// <summary>
    /// Renaming either key leaves the job under the old key scheduled in Hangfire storage.
    /// </summary>
    private const string JobKey = "apidesign-governance-score-daily";
    private const string CleanupJobKey = "apidesign-governance-snapshot-cleanup";
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<GovernanceScoreScheduler> _logger;

    public GovernanceScoreScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<GovernanceScoreScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _recurringJobManager.AddOrUpdate<GovernanceScoreJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "7 3 * * *", // Daily at 03:07 UTC
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 7 3 * * *, UTC)",
            JobKey);

        // Cleanup runs 30 minutes after scoring, so it usually sees that day's snapshots; if
        // scoring runs past 03:37 the two jobs overlap.
        _recurringJobManager.AddOrUpdate<GovernanceSnapshotCleanupJob>(
            CleanupJobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "37 3 * * *", // Daily at 03:37 UTC
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 37 3 * * *, UTC)",
            CleanupJobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
