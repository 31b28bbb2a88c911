/*
 * Deletes request log rows whose Timestamp is more than 30 days before the current UTC time, in
 * batches of up to 1000, and logs the total removed only when something was deleted. Hangfire runs
 * ExecuteAsync with up to two automatic retries, and each run computes a fresh cutoff.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that prunes MockRequestLog entries older than the configured
/// retention window (30 days) so the table does not grow unbounded.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class MockRequestLogRetentionJob
{
    private const int RetentionDays = 30;
    private const int BatchSize = 1000;

    private readonly MockServerDbContext _dbContext;
    private readonly ILogger<MockRequestLogRetentionJob> _logger;

    public MockRequestLogRetentionJob(
        MockServerDbContext dbContext,
        ILogger<MockRequestLogRetentionJob> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The cutoff is computed once, so every batch uses the same boundary; e.g. a run on day 40
        // removes entries stamped before day 10.
        var retentionCutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        var pruned = 0;

        int deleted;
        // The loop repeats only while a batch came back full (1000 deleted), since a shorter batch
        // means no older rows remain; a cancellation request stops it between batches.
        do
        {
            // ExecuteDeleteAsync runs a set-based delete in the database without loading entities;
            // ordering by Timestamp removes the oldest entries first.
            deleted = await _dbContext.MockRequestLogs
                .Where(l => l.Timestamp < retentionCutoff)
                .OrderBy(l => l.Timestamp)
                .Take(BatchSize)
                .ExecuteDeleteAsync(cancellationToken);

            pruned += deleted;
        }
        while (deleted == BatchSize && !cancellationToken.IsCancellationRequested);

        if (pruned > 0)
        {
            _logger.LogInformation(
                "Pruned {Count} mock request log(s) older than {Days} days",
                pruned, RetentionDays);
        }
    }
}
