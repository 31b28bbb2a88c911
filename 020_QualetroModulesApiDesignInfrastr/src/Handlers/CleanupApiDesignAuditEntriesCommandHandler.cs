/*
 * Deletes API design audit entries older than a retention window and reports how many were removed
 * along with the oldest timestamp that remains. Deletion runs as repeated set-based deletes of up
 * to 1000 rows each, repeating while a full batch was removed. If the provider throws
 * InvalidOperationException, it falls back to loading every matching row and removing them through
 * the change tracker in one save. Afterwards the oldest remaining CreatedAt is queried for the log
 * and the result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CleanupApiDesignAuditEntries;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CleanupApiDesignAuditEntriesCommandHandler(
    ApiDesignDbContext dbContext,
    ILogger<CleanupApiDesignAuditEntriesCommandHandler> logger)
    : ICommandHandler<CleanupApiDesignAuditEntriesCommand, CleanupApiDesignAuditEntriesResult>
{
    private const int BatchSize = 1000;

    public async Task<CleanupApiDesignAuditEntriesResult> Handle(
        CleanupApiDesignAuditEntriesCommand request,
        CancellationToken cancellationToken)
    {
        // A value of 0 would set the cutoff to the current moment and remove nearly every entry,
        // so anything below 1 is rejected.
        if (request.RetentionDays < 1)
        {
            throw new ArgumentException("Retention days must be at least 1.", nameof(request.RetentionDays));
        }

        // With RetentionDays 30, the cutoff is 30 days before now, and only entries with CreatedAt
        // strictly earlier than that are deleted.
        var cutoffDate = DateTime.UtcNow.AddDays(-request.RetentionDays);
        var totalDeleted = 0;

        logger.LogInformation(
            "Starting API design audit trail cleanup. Retention: {RetentionDays} days, Cutoff: {CutoffDate}",
            request.RetentionDays,
            cutoffDate);

        // Use ExecuteDeleteAsync for batched deletion
        // This is more efficient than loading entities into memory
        try
        {
            int deleted;
            // A batch smaller than 1000 means nothing is left to delete. For example, 2500 old
            // rows go as 1000, 1000, then 500, and the loop stops. With exactly 2000 rows, a third
            // pass deletes 0 and then stops. Cancellation is checked between batches, and rows
            // already deleted stay deleted.
            do
            {
                deleted = await dbContext.ApiDesignAuditEntries
                    .Where(e => e.CreatedAt < cutoffDate)
                    .Take(BatchSize)
                    .ExecuteDeleteAsync(cancellationToken);

                totalDeleted += deleted;

                if (deleted > 0)
                {
                    logger.LogDebug("Deleted {Count} audit trail entries", deleted);
                }
            }
            while (deleted == BatchSize && !cancellationToken.IsCancellationRequested);
        }
        catch (InvalidOperationException)
        {
            // Fallback for testing environments that don't support ExecuteDeleteAsync
            var entriesToDelete = await dbContext.ApiDesignAuditEntries
                .Where(e => e.CreatedAt < cutoffDate)
                .ToListAsync(cancellationToken);

            dbContext.ApiDesignAuditEntries.RemoveRange(entriesToDelete);
            await dbContext.SaveChangesAsync(cancellationToken);
            // Assigned rather than added, so this count replaces any total from batches that ran
            // before the exception.
            totalDeleted = entriesToDelete.Count;
        }

        // The cast to DateTime? makes an empty table yield null instead of DateTime.MinValue,
        // which is logged as "none".
        var oldestRetained = await dbContext.ApiDesignAuditEntries
            .AsNoTracking()
            .OrderBy(e => e.CreatedAt)
            .Select(e => (DateTime?)e.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        logger.LogInformation(
            "API design audit trail cleanup completed. Deleted {DeletedCount} entries. Oldest retained: {OldestRetained}",
            totalDeleted,
            oldestRetained?.ToString("o") ?? "none");

        return new CleanupApiDesignAuditEntriesResult(totalDeleted, oldestRetained);
    }
}
