/*
 * On host startup, registers DomainHealthCheckJob as a recurring Hangfire job under a fixed key.
 * Because AddOrUpdate is used with that key, each restart updates the one existing schedule
 * instead of adding another. The cron expression runs the job at minute 13 of hours 0, 6, 12 and
 * 18 UTC.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

public sealed class DomainHealthCheckScheduler : IHostedService
{
    private const string JobKey = "documentation-domain-health-check";
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<DomainHealthCheckScheduler> _logger;

    public DomainHealthCheckScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<DomainHealthCheckScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _recurringJobManager.AddOrUpdate<DomainHealthCheckJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "13 */6 * * *", // Every 6 hours at minute 13
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 13 */6 * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is undone on shutdown; the recurring registration stays in Hangfire's storage.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
