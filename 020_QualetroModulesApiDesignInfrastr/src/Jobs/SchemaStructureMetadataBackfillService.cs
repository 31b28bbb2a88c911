/*
 * Recomputes StructureHash, PropertyCount and Kind at startup for schemas whose hash is null or
 * lacks the "v1:" prefix, working in batches of up to 200 rows. Each batch reads only id and JSON,
 * derives the three values from the JSON with SchemaStructureHash and SchemaKindDetector, and
 * writes them in one direct update per row. Cancellation ends the run quietly and leaves the
 * remaining rows for the next start; other errors are logged and swallowed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// One-time backfill that computes and persists <see cref="Domain.Entities.Schema.StructureHash"/>,
/// <see cref="Domain.Entities.Schema.PropertyCount"/> and <see cref="Domain.Entities.Schema.Kind"/>
/// for every schema that lacks them. Runs once at startup; idempotent (only touches rows whose hash
/// is still null or does not use the current <c>v1:</c> prefix).
/// </summary>
public sealed class SchemaStructureMetadataBackfillService(
    IServiceScopeFactory scopeFactory,
    ILogger<SchemaStructureMetadataBackfillService> logger) : BackgroundService
{
    private const int BatchSize = 200;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();

            // Hashes that begin with this prefix count as current; a null hash, or one that starts
            // any other way, is selected again and recomputed.
            var currentPrefix = "v1:";
            var updated = 0;
            while (!stoppingToken.IsCancellationRequested)
            {
                var batch = await db.Schemas
                    .IgnoreQueryFilters()
                    .Where(s => s.StructureHash == null || !s.StructureHash.StartsWith(currentPrefix))
                    .Select(s => new { s.Id, s.JsonSchema })
                    .Take(BatchSize)
                    .ToListAsync(stoppingToken);

                if (batch.Count == 0) break;

                foreach (var s in batch)
                {
                    var hash = SchemaStructureHash.Compute(s.JsonSchema);
                    var propertyCount = SchemaStructureHash.CountTopLevelProperties(s.JsonSchema);
                    var kind = SchemaKindDetector.DetectSchemaKind(s.JsonSchema);
                    // All three columns change in a single UPDATE for the row, so a row never ends
                    // up with a new hash but an old count or kind.
                    await db.Schemas
                        .IgnoreQueryFilters()
                        .Where(x => x.Id == s.Id)
                        .ExecuteUpdateAsync(
                            setters => setters
                                .SetProperty(x => x.StructureHash, hash)
                                .SetProperty(x => x.PropertyCount, propertyCount)
                                .SetProperty(x => x.Kind, kind),
                            stoppingToken);
                }

                updated += batch.Count;
                // Fewer than 200 rows means the eligible set is exhausted, so the loop stops
                // without another query.
                if (batch.Count < BatchSize) break;
            }

            if (updated > 0)
                logger.LogInformation(
                    "Backfilled structure metadata for {Count} schema(s).", updated);
        }
        catch (OperationCanceledException)
        {
            // Shutting down — the next startup's backfill picks up remaining rows.
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed so a failed backfill never stops the host; rows
            // already updated keep their new values.
            logger.LogError(ex, "Schema structure metadata backfill failed.");
        }
    }
}
