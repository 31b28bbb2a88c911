/*
 * Registers a recurring Hangfire job at host startup that calls
 * IWebhookDeliveryService.ProcessRetryQueueAsync every minute, UTC, which is the tightest schedule
 * a five-field cron expression allows. Reusing JobKey through AddOrUpdate updates the single
 * stored definition on restart. StopAsync does nothing.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Infrastructure.Services;

namespace Qualetro.Modules.Notifications.Infrastructure.Jobs;

public sealed class WebhookRetryScheduler : IHostedService
{
    private const string JobKey = "webhook-retry";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<WebhookRetryScheduler> _logger;

    public WebhookRetryScheduler(IRecurringJobManager recurringJobManager, ILogger<WebhookRetryScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Unlike the digest and retention registrations, this call passes no cancellation token to
        // the job.
        _recurringJobManager.AddOrUpdate<IWebhookDeliveryService>(
            JobKey,
            service => service.ProcessRetryQueueAsync(),
            "* * * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation("Registered recurring Hangfire job '{JobKey}' (cron: * * * * *, UTC)", JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
