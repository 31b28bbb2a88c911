/*
 * Deletes old rows from three notification tables in one pass: notifications and webhook
 * deliveries by CreatedAt age, and processed digest entries by ProcessedAt age.
 * DeleteInBatchesAsync prunes each table in turn by reissuing a fresh, ordered, size-limited
 * delete until a batch comes back short or cancellation is requested. Counts are logged only when
 * at least one row was removed.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Jobs;

/// <summary>
/// Bounds notification history:
/// - Notifications (bell feed) older than 90 days are deleted.
/// - WebhookDelivery rows older than 30 days are deleted.
/// - Processed EmailDigestEntry rows older than 7 days are deleted.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class NotificationsRetentionJob
{
    private const int NotificationRetentionDays = 90;
    private const int WebhookDeliveryRetentionDays = 30;
    private const int ProcessedDigestRetentionDays = 7;
    /// <summary>
    /// Caps the rows in each DELETE statement. A batch that removes exactly this many is taken to
    /// mean more rows may remain.
    /// </summary>
    private const int BatchSize = 1000;

    private readonly NotificationsDbContext _dbContext;
    private readonly ILogger<NotificationsRetentionJob> _logger;

    public NotificationsRetentionJob(NotificationsDbContext dbContext, ILogger<NotificationsRetentionJob> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Captured once, so all three cutoffs and every batch share one reference time. For
        // example, at noon UTC on day D, notifications created before noon on D-90 qualify.
        var now = DateTime.UtcNow;

        var notifications = await DeleteInBatchesAsync(
            () => _dbContext.Notifications
                .Where(n => n.CreatedAt < now.AddDays(-NotificationRetentionDays))
                .OrderBy(n => n.CreatedAt)
                .Take(BatchSize),
            cancellationToken);

        var webhookDeliveries = await DeleteInBatchesAsync(
            () => _dbContext.WebhookDeliveries
                .Where(d => d.CreatedAt < now.AddDays(-WebhookDeliveryRetentionDays))
                .OrderBy(d => d.CreatedAt)
                .Take(BatchSize),
            cancellationToken);

        // Unprocessed entries are kept regardless of age.
        var digestEntries = await DeleteInBatchesAsync(
            () => _dbContext.EmailDigestEntries
                .Where(e => e.IsProcessed && e.ProcessedAt < now.AddDays(-ProcessedDigestRetentionDays))
                .OrderBy(e => e.ProcessedAt)
                .Take(BatchSize),
            cancellationToken);

        if (notifications + webhookDeliveries + digestEntries > 0)
        {
            _logger.LogInformation(
                "Notifications retention pruned {Notifications} notification(s), {Webhooks} webhook delivery(ies), {Digests} processed digest entry(ies)",
                notifications, webhookDeliveries, digestEntries);
        }
    }

    /// <summary>
    /// Calls batchQuery on every iteration to get a fresh query, so each DELETE targets the oldest
    /// rows that still match. Cancellation is checked only between batches and is also passed into
    /// ExecuteDeleteAsync.
    /// </summary>
    private static async Task<int> DeleteInBatchesAsync<TEntity>(
        Func<IQueryable<TEntity>> batchQuery,
        CancellationToken ct)
        where TEntity : class
    {
        var total = 0;
        int deleted;

        do
        {
            // For example, 2500 matching rows are deleted as 1000, 1000 and 500. The short third
            // batch ends the loop and 2500 is returned. If exactly 2000 match, one extra round
            // deletes 0 and then stops.
            deleted = await batchQuery().ExecuteDeleteAsync(ct);
            total += deleted;
        }
        while (deleted == BatchSize && !ct.IsCancellationRequested);

        return total;
    }
}
