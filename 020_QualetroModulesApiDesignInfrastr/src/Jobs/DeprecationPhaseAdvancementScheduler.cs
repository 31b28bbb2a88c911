/*
 * Registers the deprecation phase job with Hangfire as a recurring job when the host starts. The
 * job then runs in Hangfire's own workers, independent of this service's lifetime.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

public sealed class DeprecationPhaseAdvancementScheduler : IHostedService
{
    private const string JobKey = "apidesign-deprecation-phase-advancement-hourly";
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<DeprecationPhaseAdvancementScheduler> _logger;

    public DeprecationPhaseAdvancementScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<DeprecationPhaseAdvancementScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // AddOrUpdate under a fixed key replaces the existing schedule on each restart instead of
        // adding a duplicate. The cron expression fires at minute 43 of every hour in UTC.
        // CancellationToken.None is stored in the job expression.
        _recurringJobManager.AddOrUpdate<DeprecationPhaseAdvancementJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "43 * * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 43 * * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stopping the host leaves the recurring job registered in Hangfire.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
