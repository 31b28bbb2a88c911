/*
 * Fills SearchablePropertyNames at startup for schemas where it is null, reading id and JSON in
 * batches of up to 200 and writing each computed value back with its own direct update. One scope
 * and DbContext serve the whole run; cancellation ends it quietly, and other errors are logged
 * without stopping the host.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// One-time backfill that computes and persists
/// <see cref="Schema.SearchablePropertyNames"/> for every schema whose column is still empty.
/// Runs once at startup; idempotent (only touches rows whose column is still null).
/// </summary>
public sealed class SchemaSearchablePropertiesBackfillService(
    IServiceScopeFactory scopeFactory,
    ILogger<SchemaSearchablePropertiesBackfillService> logger) : BackgroundService
{
    private const int BatchSize = 200;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();

            var updated = 0;
            while (!stoppingToken.IsCancellationRequested)
            {
                // IgnoreQueryFilters makes rows hidden by the context's global filters eligible
                // too; only Id and JsonSchema are loaded, and no entity is tracked.
                var batch = await db.Schemas
                    .IgnoreQueryFilters()
                    .Where(s => s.SearchablePropertyNames == null)
                    .Select(s => new { s.Id, s.JsonSchema })
                    .Take(BatchSize)
                    .ToListAsync(stoppingToken);

                if (batch.Count == 0) break;

                foreach (var s in batch)
                {
                    var names = Schema.ExtractPropertyNames(s.JsonSchema);
                    // ExecuteUpdateAsync sends one UPDATE per row straight to the database, so
                    // finished rows stay saved even if a later row fails.
                    await db.Schemas
                        .IgnoreQueryFilters()
                        .Where(x => x.Id == s.Id)
                        .ExecuteUpdateAsync(
                            setters => setters.SetProperty(x => x.SearchablePropertyNames, names),
                            stoppingToken);
                }

                updated += batch.Count;
                // A short batch means nothing is left: with 450 pending rows the loop reads 200,
                // then 200, then 50, and stops without a fourth query.
                if (batch.Count < BatchSize) break;
            }

            if (updated > 0)
                logger.LogInformation(
                    "E110-#18: backfilled SearchablePropertyNames for {Count} schema(s).", updated);
        }
        catch (OperationCanceledException)
        {
            // Shutting down — the next startup's backfill picks up remaining rows.
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "E110-#18: schema SearchablePropertyNames backfill failed.");
        }
    }
}
