using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Jobs;

/// <summary>
/// Daily maintenance for mock-server usage data:
/// 1. Reconciles monthly usage counters from per-request records for the current and previous month.
/// 2. Prunes raw usage records older than the retention window to keep the table bounded.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class MockUsageAggregationJob
{
    /// <summary>
    /// Raw usage records are retained only as long as needed for overage billing reconciliation.
    /// </summary>
    private const int RetentionDays = 30;

    /// <summary>
    /// Caps rows removed per delete statement so one run never issues a single unbounded delete.
    /// </summary>
    private const int BatchSize = 1000;

    private readonly MockServerDbContext _dbContext;
    private readonly ILogger<MockUsageAggregationJob> _logger;

    public MockUsageAggregationJob(
        MockServerDbContext dbContext,
        ILogger<MockUsageAggregationJob> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting mock usage aggregation job");

        // Reconciliation runs before pruning, and both months are rebuilt from raw rows; counting
        // after a prune would miss any rows the prune had already removed.
        await ReconcileCountersAsync(cancellationToken);
        await PruneOldRecordsAsync(cancellationToken);

        _logger.LogInformation("Mock usage aggregation job completed");
    }

    /// <summary>
    /// Recomputes monthly counters from raw records for the current and previous month.
    /// Counters only ever grow, so existing larger counts are preserved.
    /// </summary>
    public async Task ReconcileCountersAsync(CancellationToken cancellationToken)
    {
        // The previous month is included so requests logged near a month boundary are still
        // counted after that month rolls over.
        var now = DateTime.UtcNow;
        var periods = new[]
        {
            new { now.Year, now.Month },
            new { Year = now.AddMonths(-1).Year, Month = now.AddMonths(-1).Month },
        };

        var updatedCount = 0;

        foreach (var period in periods)
        {
            // Half-open range [monthStart, monthEnd); for March this is 1 March 00:00 UTC up to
            // but excluding 1 April, so no request is counted in two months.
            var monthStart = new DateTime(period.Year, period.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var monthEnd = monthStart.AddMonths(1);

            // Count raw requests per organization for the month.
            var counts = await _dbContext.UsageRecords
                .Where(r => r.CreatedAt >= monthStart && r.CreatedAt < monthEnd)
                .GroupBy(r => r.OrganizationId)
                .Select(g => new { OrganizationId = g.Key, Count = g.LongCount() })
                .ToListAsync(cancellationToken);

            // A month with no raw records leaves its existing counters untouched rather than
            // resetting them to zero.
            if (counts.Count == 0)
            {
                continue;
            }

            var orgIds = counts.Select(c => c.OrganizationId).ToList();

            var existing = await _dbContext.UsageCounters
                .Where(c => orgIds.Contains(c.OrganizationId) && c.Year == period.Year && c.Month == period.Month)
                .ToDictionaryAsync(c => c.OrganizationId, cancellationToken);

            foreach (var countRow in counts)
            {
                if (!existing.TryGetValue(countRow.OrganizationId, out var counter))
                {
                    // New counters are only added to the change tracker here; nothing is written
                    // until the single save after both months.
                    counter = MockUsageCounter.Create(countRow.OrganizationId, period.Year, period.Month);
                    counter.SetCount(countRow.Count);
                    _dbContext.UsageCounters.Add(counter);
                    updatedCount++;
                    continue;
                }

                // Only raise the counter; never lower it below the live value.
                if (counter.RequestCount < countRow.Count)
                {
                    counter.SetCount(countRow.Count);
                    updatedCount++;
                }
            }
        }

        // One save covers both periods, so a failure leaves neither month partly updated.
        if (updatedCount > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Reconciled {Count} monthly usage counter(s)", updatedCount);
        }
    }

    /// <summary>
    /// Deletes raw usage records older than the retention window, in batches.
    /// </summary>
    public async Task PruneOldRecordsAsync(CancellationToken cancellationToken)
    {
        // Cutoff is a rolling 30 days from the current time, not a month boundary; a run on 31
        // March removes rows from before 1 March at the same time of day.
        var retentionCutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        var pruned = 0;
        int deletedInBatch;

        do
        {
            // Each batch deletes the oldest 1000 qualifying rows directly in the database, without
            // loading entities into the context.
            deletedInBatch = await _dbContext.UsageRecords
                .Where(r => r.CreatedAt < retentionCutoff)
                .OrderBy(r => r.CreatedAt)
                .Take(BatchSize)
                .ExecuteDeleteAsync(cancellationToken);

            // The loop stops once a batch comes back short or cancellation is requested; rows left
            // behind are removed by the next run.
            pruned += deletedInBatch;
        }
        while (deletedInBatch == BatchSize && !cancellationToken.IsCancellationRequested);

        if (pruned > 0)
        {
            _logger.LogInformation(
                "Pruned {Count} usage record(s) older than {Days} days",
                pruned,
                RetentionDays);
        }
    }
}
