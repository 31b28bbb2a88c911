/*
 * Prunes three portal analytics tables (page views, search queries and daily visitors) of rows
 * dated more than RetentionDays before the current UTC date. Each table is emptied of old rows in
 * successive set-based deletes of at most BatchSize rows. The per-table counts are summed and
 * logged only when something was removed.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

[AutomaticRetry(Attempts = 2)]
public sealed class PortalAnalyticsRetentionJob
{
    private const int RetentionDays = 180;
    private const int BatchSize = 1000;

    private readonly DocumentationDbContext _dbContext;
    private readonly ILogger<PortalAnalyticsRetentionJob> _logger;

    public PortalAnalyticsRetentionJob(
        DocumentationDbContext dbContext,
        ILogger<PortalAnalyticsRetentionJob> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Comparisons below are strict, so rows dated exactly on the cutoff day are kept and
        // removed on the next daily run.
        var cutoffDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-RetentionDays));

        // Chunked deletion (each ExecuteDeleteAsync is its own implicit transaction)
        // to avoid long locks and log growth on large analytics tables. Each table's
        // loop is self-terminating once a batch returns fewer rows than the limit.
        var pageViews = await DeleteInBatchesAsync<PortalPageView>(
            () => _dbContext.PortalPageViews.Where(v => v.ViewDate < cutoffDate).OrderBy(v => v.ViewDate).Take(BatchSize),
            cancellationToken);

        var searchQueries = await DeleteInBatchesAsync<PortalSearchQuery>(
            () => _dbContext.PortalSearchQueries.Where(q => q.SearchDate < cutoffDate).OrderBy(q => q.SearchDate).Take(BatchSize),
            cancellationToken);

        var dailyVisitors = await DeleteInBatchesAsync<PortalDailyVisitor>(
            () => _dbContext.PortalDailyVisitors.Where(v => v.VisitDate < cutoffDate).OrderBy(v => v.VisitDate).Take(BatchSize),
            cancellationToken);

        // Runs with nothing to delete stay silent.
        if (pageViews + searchQueries + dailyVisitors > 0)
        {
            _logger.LogInformation(
                "Portal analytics retention pruned {PageViews} page view(s), {Searches} search query(ies), {Visitors} daily visitor row(s) older than {Days} days",
                pageViews, searchQueries, dailyVisitors, RetentionDays);
        }
    }

    /// <summary>
    /// Returns the total number of rows deleted across batches. The loop stops when a batch deletes
    /// fewer than BatchSize rows or cancellation is requested. For example, 2500 old rows are
    /// deleted as 1000, 1000 and 500, giving 2500. Exactly 2000 rows take a third round that
    /// deletes 0.
    /// </summary>
    private static async Task<int> DeleteInBatchesAsync<TEntity>(
        Func<IQueryable<TEntity>> batchQuery, CancellationToken ct) where TEntity : class
    {
        var total = 0;
        int batchDeleted;
        do
        {
            // Re-invoke to materialise a fresh query for each independent ExecuteDeleteAsync run.
            batchDeleted = await batchQuery().ExecuteDeleteAsync(ct);
            total += batchDeleted;
        } while (batchDeleted == BatchSize && !ct.IsCancellationRequested);

        return total;
    }
}
