/*
 * Registers a Hangfire recurring job when the application host starts, which calls
 * MockRequestLogRetentionJob.ExecuteAsync every day at 03:42 UTC, and then logs that registration.
 * AddOrUpdate is keyed by JobKey, so each restart updates the same recurring job instead of adding
 * another one.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.MockServer.Infrastructure.Jobs;

/// <summary>
/// Registers the daily <see cref="MockRequestLogRetentionJob"/> with Hangfire on application startup.
/// </summary>
public sealed class MockRequestLogRetentionScheduler : IHostedService
{
    /// <summary>
    /// Hangfire identifies the recurring job by this key, so renaming it would register a second
    /// job and leave the old one scheduled.
    /// </summary>
    private const string JobKey = "mockserver-request-log-retention-daily";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<MockRequestLogRetentionScheduler> _logger;

    public MockRequestLogRetentionScheduler(
        IRecurringJobManager recurringJobManager,
        ILogger<MockRequestLogRetentionScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Run daily at 03:42 UTC.
        _recurringJobManager.AddOrUpdate<MockRequestLogRetentionJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            "42 3 * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 42 3 * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Has nothing to undo, since the registration persists in Hangfire storage after shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
