using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Documentation.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that syncs auto-sync documentation snapshots when an API Design spec is published.
/// Queries the <b>docs-source candidate</b> — the active Documentation-purpose pin, else the latest
/// published version (<c>IApiDesignSpecMetadata.GetDocsSpecSnapshotAsync</c>) — not the last-published
/// baseline.
/// Routes snapshots to their parent documentation's organization and project so the
/// domain event carries the right routing context.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class SpecPublishedAutoSyncJob
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IApiDesignLookup _apiDesignLookup;
    private readonly IApiDesignSpecMetadata _apiDesignMetadata;
    private readonly IMediator _mediator;
    private readonly ILogger<SpecPublishedAutoSyncJob> _logger;

    public SpecPublishedAutoSyncJob(
        DocumentationDbContext dbContext,
        IApiDesignLookup apiDesignLookup,
        IApiDesignSpecMetadata apiDesignMetadata,
        IMediator mediator,
        ILogger<SpecPublishedAutoSyncJob> logger)
    {
        _dbContext = dbContext;
        _apiDesignLookup = apiDesignLookup;
        _apiDesignMetadata = apiDesignMetadata;
        _mediator = mediator;
        _logger = logger;
    }

    /// <summary>
    /// The spec name rides through the dispatch as a parameter and is used for logging.
    /// <paramref name="actorUserId"/> is recorded as the modifier of every
    /// synced snapshot so publish-triggered writes carry attribution.
    /// </summary>
    public async Task ExecuteAsync(
        long actorUserId,
        string actorUserName,
        Guid specPublicId,
        string specName,
        CancellationToken cancellationToken)
    {
        try
        {
            var specId = await _apiDesignLookup.GetSpecIdByPublicIdAsync(specPublicId, cancellationToken);
            if (specId is null)
            {
                _logger.LogWarning("Spec {SpecPublicId} not found, skipping auto-sync", specPublicId);
                return;
            }

            // These snapshots are tracked, so the changes made below are written by the single
            // SaveChangesAsync at the end.
            var autoSyncSnapshots = await _dbContext.ApiSpecSnapshots
                .Where(s => s.SourceSpecId == specId.Value && s.AutoSyncEnabled && !s.IsDeleted)
                .ToListAsync(cancellationToken);

            if (autoSyncSnapshots.Count == 0)
            {
                _logger.LogDebug("No auto-sync snapshots found for spec {SpecId}", specId.Value);
                return;
            }

            // Fetch the docs source: the active Documentation-purpose pin when one is set,
            // else the latest published same-named version.
            var published = await _apiDesignMetadata.GetDocsSpecSnapshotAsync(specId.Value, cancellationToken);
            // Without a docs source there is nothing to sync to, so the job ends without touching
            // any snapshot.
            if (published is null)
            {
                _logger.LogWarning(
                    "No documentation baseline available for spec {SpecId} (no docs-source pin and nothing published), skipping auto-sync",
                    specId.Value);
                return;
            }

            // Skip already-current snapshots so the logged count only reflects real updates.
            var snapshotsToUpdate = autoSyncSnapshots
                .Where(s => s.SourceVersionId != published.VersionId)
                .ToList();

            // Resolve each snapshot's parent documentation so its event carries the
            // documentation's organization and project.
            var docVersionIds = snapshotsToUpdate.Select(s => s.DocVersionId).Distinct().ToList();
            // The lookup is keyed by doc version id; a snapshot whose doc version or documentation
            // has no row is still updated and saved, but no event is published for it.
            var docVersionRouting = await _dbContext.DocVersions
                .AsNoTracking()
                .Where(v => docVersionIds.Contains(v.Id))
                .Join(
                    _dbContext.Documentations.AsNoTracking(),
                    v => v.DocumentationId,
                    d => d.Id,
                    (v, d) => new { v.Id, d.OrganizationId, d.ProjectId })
                .ToDictionaryAsync(
                    x => x.Id,
                    x => new { x.OrganizationId, x.ProjectId },
                    cancellationToken);

            var updatedCount = 0;
            foreach (var snapshot in snapshotsToUpdate)
            {
                // Captured before UpdateSnapshot overwrites it, so the event can report the old
                // version alongside the new one.
                var oldSourceVersion = snapshot.SourceVersionNumber;

                snapshot.UpdateSnapshot(
                    published.VersionId,
                    published.VersionNumber,
                    published.OpenApiSnapshot);
                snapshot.SetModified(actorUserId);

                updatedCount++;

                // Events are published before SaveChangesAsync, so a later save failure leaves
                // events already sent for changes that were not stored; a retry publishes them
                // again.
                if (docVersionRouting.TryGetValue(snapshot.DocVersionId, out var routing))
                {
                    // Publish inline per snapshot rather than deferring to SaveChangesInterceptor dispatch.
                    await _mediator.Publish(
                        DocumentationLifecycleEvent.SnapshotAutoSynced(
                            routing.OrganizationId,
                            routing.ProjectId,
                            actorUserId,
                            actorUserName,
                            snapshot.PublicId,
                            snapshot.SpecName,
                            oldSourceVersion,
                            published.VersionNumber),
                        cancellationToken);
                }
            }

            // Saving only when something changed means a run where every snapshot was already
            // current writes nothing and logs nothing at information level. For example, 3
            // auto-sync snapshots with 1 already on the docs version log "2 of 3".
            if (updatedCount > 0)
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation(
                    "Auto-synced {UpdatedCount} of {TotalCount} snapshots for spec {SpecName} to v{Version}",
                    updatedCount, autoSyncSnapshots.Count, specName, published.VersionNumber);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown so Hangfire marks the attempt failed and applies
            // its retries.
            _logger.LogError(ex, "Error auto-syncing snapshots for spec.published: {SpecName}", specName);
            throw;
        }
    }
}
