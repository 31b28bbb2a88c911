using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// A hosted service that registers the daily <see cref="AuditLogCleanupJob"/> with Hangfire on startup.
/// </summary>
public sealed class AuditLogCleanupScheduler : IHostedService
{
    /// <summary>
    /// A fixed key makes AddOrUpdate replace the registration on each startup instead of adding
    /// another job.
    /// </summary>
    private const string JobKey = "audit-log-cleanup-daily";
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<AuditLogCleanupScheduler> _logger;

    public AuditLogCleanupScheduler(IRecurringJobManager recurringJobManager, ILogger<AuditLogCleanupScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The UTC time zone keeps the cron schedule independent of the server's local zone.
        _recurringJobManager.AddOrUpdate<AuditLogCleanupJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "17 4 * * *", // Daily at 04:17 UTC
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation("Registered recurring Hangfire job '{JobKey}' (cron: 17 4 * * *, UTC)", JobKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stopping leaves the recurring job registered in Hangfire storage.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
