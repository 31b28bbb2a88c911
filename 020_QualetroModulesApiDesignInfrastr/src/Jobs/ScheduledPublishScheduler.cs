/*
 * Registers, when the host starts, a Hangfire recurring job that runs
 * ScheduledPublishJob.ExecuteAsync every minute on UTC time; stopping does nothing, because the
 * job definition lives in Hangfire's storage rather than in this service.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Registers the minutely recurring scheduled publish/unpublish job with Hangfire at startup.
/// </summary>
public sealed class ScheduledPublishScheduler(
    IRecurringJobManager recurringJobManager,
    ILogger<ScheduledPublishScheduler> logger) : IHostedService
{
    private const string JobKey = "apidesign-scheduled-publish-minutely";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // AddOrUpdate keyed by JobKey replaces any existing definition, so every restart refreshes
        // the same job instead of adding a duplicate.
        recurringJobManager.AddOrUpdate<ScheduledPublishJob>(
            JobKey,
            job => job.ExecuteAsync(CancellationToken.None),
            cronExpression: "* * * * *",
            options: new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        logger.LogInformation("Registered recurring Hangfire job '{JobKey}' (cron: * * * * *, UTC)", JobKey);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
