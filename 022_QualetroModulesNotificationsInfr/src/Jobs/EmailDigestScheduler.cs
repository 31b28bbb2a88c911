/*
 * Registers a recurring Hangfire job at host startup that calls
 * IEmailDigestService.ProcessDigestQueueAsync every five minutes, UTC. AddOrUpdate is keyed by
 * JobKey, so each restart replaces the one stored definition rather than adding another. StopAsync
 * does nothing, because the schedule lives in Hangfire rather than in this hosted service.
 */
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Infrastructure.Services;

namespace Qualetro.Modules.Notifications.Infrastructure.Jobs;

public sealed class EmailDigestScheduler : IHostedService
{
    private const string JobKey = "email-digest";

    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<EmailDigestScheduler> _logger;

    public EmailDigestScheduler(IRecurringJobManager recurringJobManager, ILogger<EmailDigestScheduler> logger)
    {
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Hangfire resolves the service when each run fires. CancellationToken.None is only a
        // placeholder in the stored expression; Hangfire supplies its own token at execution time.
        _recurringJobManager.AddOrUpdate<IEmailDigestService>(
            JobKey,
            service => service.ProcessDigestQueueAsync(CancellationToken.None),
            "*/5 * * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

        _logger.LogInformation("Registered recurring Hangfire job '{JobKey}' (cron: */5 * * * *, UTC)", JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
