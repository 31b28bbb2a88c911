/*
 * Deletes secret audit log entries whose Timestamp is older than a retention window, then reports
 * how many were removed and the oldest timestamp that remains. Handle first tries repeated
 * set-based deletes of up to 1000 rows each, so matching rows are never loaded into memory. If
 * that path throws InvalidOperationException, it instead loads every matching row and removes them
 * through change tracking in one SaveChanges. Both paths share the same cutoff, and the report
 * query runs only after whichever delete path finished.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Projects.Application.Commands.CleanupSecretAuditLogs;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers
{
    public class CleanupSecretAuditLogsCommandHandler : ICommandHandler<CleanupSecretAuditLogsCommand, CleanupSecretAuditLogsResult>
    {
        private readonly ProjectsDbContext _dbContext;
        private readonly ILogger<CleanupSecretAuditLogsCommandHandler> _logger;

        /// <summary>
        /// Number of records to delete per batch.
        /// </summary>
        private const int BatchSize = 1000;

        public CleanupSecretAuditLogsCommandHandler(
            ProjectsDbContext dbContext,
            ILogger<CleanupSecretAuditLogsCommandHandler> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        public async Task<CleanupSecretAuditLogsResult> Handle(
            CleanupSecretAuditLogsCommand request,
            CancellationToken cancellationToken)
        {
            // Zero or negative retention would put the cutoff at or after the current time and
            // remove nearly every entry, so it is rejected before any query runs.
            if (request.RetentionDays < 1)
                throw new ArgumentException("Retention days must be at least 1.", nameof(request.RetentionDays));

            // With RetentionDays = 30, the cutoff is 30 days before the current UTC time; the
            // comparison below is strict, so an entry stamped exactly at the cutoff is kept.
            var cutoffDate = DateTime.UtcNow.AddDays(-request.RetentionDays);
            var totalDeleted = 0;

            _logger.LogInformation(
                "Starting secret audit log cleanup. Retention: {RetentionDays} days, Cutoff: {CutoffDate}",
                request.RetentionDays, cutoffDate);

            try
            {
                // Batch delete: delete in chunks to avoid locking the table
                int deletedInBatch;
                // A full batch of 1000 means more matching rows may remain, so the loop repeats; a
                // short batch such as 437 ends it. Cancellation is checked only between batches,
                // and batches already executed are not rolled back.
                do
                {
                    // Use EF Core 7+ ExecuteDelete for efficient bulk deletion with batching.
                    // This avoids loading all matching entities into memory.
                    deletedInBatch = await _dbContext.SecretAuditLogs
                        .Where(l => l.Timestamp < cutoffDate)
                        .Take(BatchSize)
                        .ExecuteDeleteAsync(cancellationToken);

                    // Counts add across batches, e.g. 1000 + 1000 + 250 gives 2250.
                    totalDeleted += deletedInBatch;

                    if (deletedInBatch > 0)
                    {
                        _logger.LogDebug(
                            "Deleted {Count} secret audit log entries",
                            deletedInBatch);
                    }
                }
                while (deletedInBatch == BatchSize && !cancellationToken.IsCancellationRequested);
            }
            catch (InvalidOperationException)
            {
                // Fallback: ExecuteDelete may not be supported in older EF Core or some database providers
                // Use the traditional approach: load and delete via EF Core change tracking
                var logsToDelete = await _dbContext.SecretAuditLogs
                    .Where(l => l.Timestamp < cutoffDate)
                    .ToListAsync(cancellationToken);

                // In the fallback, all matching rows are deleted in a single SaveChanges rather
                // than in batches.
                _dbContext.SecretAuditLogs.RemoveRange(logsToDelete);
                await _dbContext.SaveChangesAsync(cancellationToken);
                // The total is assigned from the loaded list, not added to earlier batch counts.
                totalDeleted = logsToDelete.Count;
            }

            // Get the oldest retained log timestamp for reporting
            var oldestRetainedLog = await _dbContext.SecretAuditLogs
                .AsNoTracking()
                .OrderBy(l => l.Timestamp)
                .Select(l => (DateTime?)l.Timestamp)
                .FirstOrDefaultAsync(cancellationToken);

            // The nullable projection makes an empty table yield null, logged as "none"; otherwise
            // the timestamp is written in round-trip "o" format.
            _logger.LogInformation(
                "Secret audit log cleanup completed. Deleted {DeletedCount} entries. Oldest retained: {OldestRetained}",
                totalDeleted, oldestRetainedLog?.ToString("o") ?? "none");

            return new CleanupSecretAuditLogsResult(totalDeleted, oldestRetainedLog);
        }
    }
}
