using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Registers the daily custom-domain reaper as a Hangfire recurring job at startup.
///
/// The scheduler owns only lifecycle registration; the actual cleanup work lives
/// in <c>CustomDomainReaperJob</c>.
/// </summary>
public sealed class CustomDomainReaperScheduler(
    IRecurringJobManager recurringJobManager,
    ILogger<CustomDomainReaperScheduler> logger) : IHostedService
{
    private const string JobKey = "documentation-custom-domain-reaper";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // AddOrUpdate with a fixed id makes repeated startups replace the one recurring job rather
        // than add duplicates.
        recurringJobManager.AddOrUpdate<CustomDomainReaperJob>(
            recurringJobId: JobKey,
            methodCall: job => job.ExecuteAsync(CancellationToken.None),
            cronExpression: "43 4 * * *",
            options: new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Utc
            });

        logger.LogInformation(
            "Registered recurring Hangfire job '{JobKey}' (cron: 43 4 * * *, UTC)",
            JobKey);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
