/*
 * Rolls raw deprecation usage entries older than one hour into one summary row per plan and UTC
 * day, then deletes those raw entries and prunes old summaries. Entries are read and grouped in
 * memory and matched against summaries already stored for the same plans and days. Each group is
 * either merged into a replacement row or added as a new one. Saving the summaries and deleting
 * the raw entries share one transaction, so a failure leaves the entries for a later run.
 * Retention cleanup also runs when there is nothing to aggregate.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Hangfire reruns a failed execution up to two more times; any exception escaping ExecuteAsync,
/// such as a failed save, triggers this.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class DeprecationUsageAggregationJob(
    ApiDesignDbContext dbContext,
    ILogger<DeprecationUsageAggregationJob> logger)
{
    private const int RetentionDays = 180;
    private const int TopConsumerCount = 5;
    private const int DeleteBatchSize = 1000;

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Starting deprecation usage aggregation job");

        // Entries from the last hour are left for a later run, and the delete below reuses this
        // cutoff, so it targets the same entries that were read here.
        var cutoff = DateTimeOffset.UtcNow.AddHours(-1);

        var entries = await dbContext.DeprecationUsageEntries
            .AsNoTracking()
            .AsAsyncEnumerable() // a DateTimeOffset comparison the SQLite stand-in can't translate
            .Where(e => e.Timestamp < cutoff)
            .Select(e => new
            {
                e.DeprecationPlanId,
                e.ConsumerIdentifier,
                e.Timestamp,
                e.OrganizationId
            })
            .ToListAsync(cancellationToken);

        if (entries.Count == 0)
        {
            await CleanupRetentionAsync(cancellationToken);
            return;
        }

        // Days are UTC calendar dates, so an entry at 23:30 UTC and one at 00:10 UTC the next day
        // fall into different groups.
        var groups = entries
            .GroupBy(e => new { e.DeprecationPlanId, Date = DateOnly.FromDateTime(e.Timestamp.UtcDateTime) })
            .ToList();

        var planIds = groups.Select(g => g.Key.DeprecationPlanId).Distinct().ToList();
        var dates = groups.Select(g => g.Key.Date).Distinct().ToList();
        // Loads summaries for every plan and every date seen; pairs that are not in the batch can
        // come back too, and the lookup never hits them.
        var existingLogs = await dbContext.DeprecationUsageLogs
            .Where(l => planIds.Contains(l.DeprecationPlanId) && dates.Contains(l.Date))
            .ToListAsync(cancellationToken);

        // Assumes at most one stored summary per plan and date; a second row for the same pair
        // would make ToDictionary throw.
        var existingLookup = existingLogs.ToDictionary(l => (l.DeprecationPlanId, l.Date));

        var logsCreated = 0;
        foreach (var group in groups)
        {
            try
            {
                // For entries A, A, A, B the group gives requestCount 4, uniqueConsumerCount 2 and
                // a top list of A:3, B:1.
                var requestCount = group.Count();
                var uniqueConsumerCount = group.Select(e => e.ConsumerIdentifier).Distinct().Count();
                // The organization is taken from the group's first entry, since groups are keyed
                // by plan and date only.
                var orgId = group.First().OrganizationId;

                var topConsumers = group
                    .GroupBy(e => e.ConsumerIdentifier)
                    .OrderByDescending(g => g.Count())
                    .Take(TopConsumerCount)
                    .Select(g => new { consumer = g.Key, count = g.Count() })
                    .ToArray();

                var topConsumersJson = topConsumers.Length > 0
                    ? System.Text.Json.JsonSerializer.Serialize(topConsumers)
                    : null;

                if (existingLookup.TryGetValue((group.Key.DeprecationPlanId, group.Key.Date), out var existing))
                {
                    // Removing and re-adding the tracked row replaces the summary; existing counts
                    // are carried into the new one, so a rerun over the same day adds to the
                    // totals. Earlier runs' raw entries are gone, so the day's consumers so far are
                    // known only from the stored top list: its counts are added to this batch's, and
                    // the unique count is the most that the list and the batch show (exact while
                    // the day has at most five consumers).
                    dbContext.DeprecationUsageLogs.Remove(existing);

                    var consumerCounts = group.GroupBy(e => e.ConsumerIdentifier).ToDictionary(g => g.Key, g => g.Count());
                    foreach (var stored in existing.TopConsumersJson is null ? [] : System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement[]>(existing.TopConsumersJson)!)
                    {
                        var consumer = stored.GetProperty("consumer").GetString()!;
                        // Example: batch A:2, stored list A:5, C:1 gives A:7, C:1; with 10 stored
                        // requests and 6 stored uniques, the new row has 12 requests and Max(6, 2)
                        // = 6 uniques.
                        consumerCounts[consumer] = consumerCounts.GetValueOrDefault(consumer) + stored.GetProperty("count").GetInt32();
                    }

                    var updated = DeprecationUsageLog.Create(
                        group.Key.DeprecationPlanId,
                        group.Key.Date,
                        existing.RequestCount + requestCount,
                        Math.Max(existing.UniqueConsumerCount, consumerCounts.Count),
                        System.Text.Json.JsonSerializer.Serialize(consumerCounts
                            .OrderByDescending(c => c.Value)
                            .Take(TopConsumerCount)
                            .Select(c => new { consumer = c.Key, count = c.Value })),
                        orgId);

                    dbContext.DeprecationUsageLogs.Add(updated);
                }
                else
                {
                    var log = DeprecationUsageLog.Create(
                        group.Key.DeprecationPlanId,
                        group.Key.Date,
                        requestCount,
                        uniqueConsumerCount,
                        topConsumersJson,
                        orgId);

                    dbContext.DeprecationUsageLogs.Add(log);
                }

                // Counts replaced summaries as well as new ones.
                logsCreated++;
            }
            catch (Exception ex)
            {
                // The remaining groups still run, and the failing group's raw entries are still
                // removed below, because that delete filters by cutoff rather than by group.
                logger.LogError(ex, "Error aggregating usage for plan {PlanId} on {Date}",
                    group.Key.DeprecationPlanId, group.Key.Date);
            }
        }

        // The execution strategy may rerun this whole delegate on a transient failure, which is
        // why the transaction is started inside it.
        await dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await dbContext.Database.BeginTransactionAsync(cancellationToken);
            // Summaries are written before the raw delete; if the delete fails, disposing the
            // uncommitted transaction rolls both back.
            await dbContext.SaveChangesAsync(cancellationToken);

            try
            {
                await dbContext.DeprecationUsageEntries
                    .Where(e => e.Timestamp < cutoff)
                    .ExecuteDeleteAsync(cancellationToken);
            }
            catch (InvalidOperationException)
            {
                // When the set-based delete throws InvalidOperationException, the rows are loaded,
                // filtered in memory as in the read above, and removed through the change tracker
                // inside the same transaction.
                var oldEntries = await dbContext.DeprecationUsageEntries
                    .AsAsyncEnumerable()
                    .Where(e => e.Timestamp < cutoff)
                    .ToListAsync(cancellationToken);
                dbContext.DeprecationUsageEntries.RemoveRange(oldEntries);
                await dbContext.SaveChangesAsync(cancellationToken);
            }

            await tx.CommitAsync(cancellationToken);
        });

        logger.LogInformation(
            "Aggregated {Count} usage log(s) from {EntryCount} entries", logsCreated, entries.Count);

        await CleanupRetentionAsync(cancellationToken);
    }

    private async Task CleanupRetentionAsync(CancellationToken ct)
    {
        // Summaries dated strictly before today's UTC date minus 180 days are pruned.
        var retentionCutoff = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-RetentionDays));

        var totalDeleted = 0;
        int batchSize;
        try
        {
            do
            {
                // Deletes the oldest 1000 rows at a time; with 2500 old rows the batches return
                // 1000, 1000 and 500, and the short batch ends the loop with totalDeleted at 2500.
                batchSize = await dbContext.DeprecationUsageLogs
                    .Where(l => l.Date < retentionCutoff)
                    .OrderBy(l => l.Date)
                    .Take(DeleteBatchSize)
                    .ExecuteDeleteAsync(ct);
                totalDeleted += batchSize;
            } while (batchSize == DeleteBatchSize && !ct.IsCancellationRequested);
        }
        catch (InvalidOperationException)
        {
            // If the batched delete is rejected, all remaining old rows are loaded and removed in
            // one save, and totalDeleted is set to that count.
            var oldLogs = await dbContext.DeprecationUsageLogs
                .Where(l => l.Date < retentionCutoff)
                .ToListAsync(ct);
            if (oldLogs.Count > 0)
            {
                dbContext.DeprecationUsageLogs.RemoveRange(oldLogs);
                await dbContext.SaveChangesAsync(ct);
                totalDeleted = oldLogs.Count;
            }
        }

        if (totalDeleted > 0)
        {
            logger.LogInformation("Cleaned up {Count} usage log(s) older than {Days} days",
                totalDeleted, RetentionDays);
        }
    }
}
