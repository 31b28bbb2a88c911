using System.Diagnostics;
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that builds and deploys the public Astro Starlight documentation portal site for a specific version.
///
/// Flow:
///   1. Load the PortalBuild record and mark it Building
///   2. Render the Astro Starlight portal via renderer service
///   3. Upload the portal to Azure Blob Storage under {docPublicId}/{version-prefix}/...
///   4. Create or update PortalDeployment for this version
///   5. Mark deployment default if Published, or if it's the first deployment
///   6. Mark the build Completed
///
/// On any unhandled exception the build status is set to Failed and the error recorded.
/// Hangfire will NOT automatically retry.
/// </summary>
[AutomaticRetry(Attempts = 0)]
public sealed class PortalBuildJob
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IPortalRenderer _portalRenderer;
    private readonly IPortalBlobStorageService _blobStorageService;
    private readonly IPublisher _publisher;
    private readonly ILogger<PortalBuildJob> _logger;

    public PortalBuildJob(
        DocumentationDbContext dbContext,
        IPortalRenderer portalRenderer,
        IPortalBlobStorageService blobStorageService,
        IPublisher publisher,
        ILogger<PortalBuildJob> logger)
    {
        _dbContext = dbContext;
        _portalRenderer = portalRenderer;
        _blobStorageService = blobStorageService;
        _publisher = publisher;
        _logger = logger;
    }

    /// <param name="portalBuildId">The Id of the PortalBuild record created by QueuePortalBuildCommand.</param>
    /// <param name="triggeredByUserId">External PublicId of the user who triggered the build — stored in audit fields.</param>
    /// <param name="actorName">Display name of the triggering user — included in portal.build.completed/failed events.</param>
    /// <param name="cancellationToken"></param>
    public async Task ExecuteAsync(long portalBuildId, long triggeredByUserId, string actorName, CancellationToken cancellationToken)
    {
        // Jobs never retry on their own, so every early return below leaves the record in a final
        // state that only a new build can change.
        var build = await _dbContext.PortalBuilds
            .FirstOrDefaultAsync(b => b.Id == portalBuildId, cancellationToken);

        if (build is null)
        {
            _logger.LogWarning("PortalBuildJob: build {BuildId} not found — skipping", portalBuildId);
            return;
        }

        // Only a Queued build is processed; a second run of the same job, or a build already
        // started, failed or completed, is skipped without touching its status.
        if (build.Status != PortalBuildStatus.Queued)
        {
            _logger.LogWarning(
                "PortalBuildJob: build {BuildId} is '{Status}', expected Queued — skipping",
                build.PublicId, build.Status);
            return;
        }

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.Id == build.DocumentationId && !d.IsDeleted, cancellationToken);

        var docVersion = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.Id == build.DocVersionId && !v.IsDeleted, cancellationToken);

        // Start comes before Fail so the build passes through Building, which Fail may require;
        // the build ends Failed instead of staying Queued forever.
        if (documentation is null || docVersion is null)
        {
            build.Start();
            build.Fail("Documentation or version no longer exists.");
            build.SetModified(triggeredByUserId);
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogWarning(
                "PortalBuildJob: doc/version gone for build {BuildId} — marked Failed",
                build.PublicId);
            return;
        }

        // Capture audit context before any state changes
        var organizationId = build.OrganizationId;
        var projectId = documentation.ProjectId;

        // This save happens before the try block, so a failure here leaves the build Queued and no
        // failed event is published.
        build.Start();
        build.SetModified(triggeredByUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // VersionNumber 3 gives the prefix "v3"; the same prefix is used for the manifest
            // lookup, the upload and the log.
            var versionPrefix = $"v{docVersion.VersionNumber}";

            _logger.LogInformation(
                "Starting portal build {BuildId} for documentation {DocId}, version {VersionId} ({VersionPrefix}, renderer: {Renderer})",
                build.PublicId, documentation.PublicId, docVersion.PublicId, versionPrefix, "astro");

            // The build manifest already stored under this version prefix is handed to the
            // renderer; when there is none yet it may be null.
            var buildManifest = await _blobStorageService.GetBuildManifestAsync(documentation.PublicId, versionPrefix, cancellationToken);

            var renderer = _portalRenderer;
            var renderedPortal = await renderer.RenderPortalAsync(docVersion.Id, docVersion.VersionNumber, buildManifest, cancellationToken);

            var uploadResult = await _blobStorageService.UploadPortalAsync(
                documentation.PublicId, versionPrefix, renderedPortal, cancellationToken);

            // Upsert deployment for this version.
            // A version becomes default when it is Published, or when no deployment exists yet.
            // When a new default is promoted, demote the prior default first.
            var existingDeployment = await _dbContext.PortalDeployments
                .FirstOrDefaultAsync(d => d.DocumentationId == documentation.Id && d.DocVersionId == docVersion.Id, cancellationToken);

            // The check counts every deployment for the documentation, published or not, so only
            // the very first deployment becomes default through this rule.
            var hasExistingPublishedDeployment = await _dbContext.PortalDeployments.AnyAsync(d => d.DocumentationId == documentation.Id, cancellationToken);

            // For example, with no deployments yet, a draft version becomes default; once any
            // deployment exists, only a Published version can take the default.
            var shouldBeDefault = docVersion.Status == DocVersionStatus.Published || !hasExistingPublishedDeployment;

            if (shouldBeDefault)
            {
                // Demote any prior default — only one default per doc is allowed
                var prevDefault = await _dbContext.PortalDeployments
                    .FirstOrDefaultAsync(d => d.DocumentationId == documentation.Id && d.IsDefault && d.DocVersionId != docVersion.Id, cancellationToken);
                prevDefault?.ClearDefault();
            }

            if (existingDeployment is not null)
            {
                // Size, page count and base path come from this upload, so a rebuild replaces the
                // stored figures rather than adding to them.
                existingDeployment.UpdateAfterBuild(uploadResult.BasePath, renderedPortal.TotalPageCount, uploadResult.TotalSizeBytes);

                // Promote only — never demote an existing default because a non-published new version was built
                if (shouldBeDefault && !existingDeployment.IsDefault) { existingDeployment.SetAsDefault(); }

                existingDeployment.SetModified(triggeredByUserId);
            }
            else
            {
                var newDeployment = PortalDeployment.Create(documentation.Id, docVersion.Id,
                    docVersion.VersionNumber, uploadResult.BasePath,
                    shouldBeDefault, renderedPortal.TotalPageCount, uploadResult.TotalSizeBytes);

                newDeployment.AssignOrganization(organizationId);
                newDeployment.SetCreated(triggeredByUserId);
                _dbContext.PortalDeployments.Add(newDeployment);
            }

            // The deployment must be saved before the query below, which reads the default flags
            // back from the database.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Build and upload versions.json after any deployment change
            var allDeployments = await _dbContext.PortalDeployments
                .Where(d => d.DocumentationId == documentation.Id)
                .OrderByDescending(d => d.VersionNumber)
                .ToListAsync(cancellationToken);

            // The manifest is rebuilt from every deployment, so it reflects promotions and
            // demotions made by this build.
            var versionManifest = VersionManifestBuilder.Build(allDeployments, documentation.ShowVersionSwitcher, documentation.VersionHistoryLimit);

            await _blobStorageService.UploadVersionsManifestAsync(documentation.PublicId, versionManifest, cancellationToken);

            // Determine entrySlug for root entry page redirect.
            // When this build IS the new default, use the freshly built manifest directly
            // (it's already in memory and avoids a 404 race on the root manifest blob).
            // When this build is NOT the default, fetch the existing default's manifest from blob.
            var defaultDeployment = allDeployments.FirstOrDefault(d => d.IsDefault) ?? allDeployments.First();

            string? entrySlug;

            if (defaultDeployment.VersionNumber == docVersion.VersionNumber)
            {
                entrySlug = renderedPortal.NewManifest?.EntrySlug;
            }
            else
            {
                // This reads the default version's manifest from storage; when it is missing the
                // entry slug falls back to "index" below.
                var defaultManifest = await _blobStorageService.GetBuildManifestAsync(documentation.PublicId, $"v{defaultDeployment.VersionNumber}", cancellationToken);

                entrySlug = defaultManifest?.EntrySlug;
            }

            // Root SEO files always point to the default version.
            await _blobStorageService.UploadRootSeoFilesAsync(
                documentation.PublicId, defaultDeployment.VersionNumber, cancellationToken);

            // When this build is the default version, also upload a clean-root version
            // of the portal blobs (no /v{version}/ basePath).
            if (defaultDeployment.VersionNumber == docVersion.VersionNumber)
            {
                // A second render without the version base path serves the default version at the
                // site root; it runs only when this build is the default.
                var cleanPortal = await renderer.RenderPortalCleanRootAsync(
                    docVersion.Id, docVersion.VersionNumber, cancellationToken);

                await _blobStorageService.UploadPortalAsync(documentation.PublicId, cleanPortal, cancellationToken);
            }

            // Written last, so the root entry page points to a version whose files are already
            // uploaded.
            await _blobStorageService.UploadRootEntryPageAsync(
                documentation.PublicId,
                defaultDeployment.VersionNumber,
                documentation.SiteTitle ?? "API Documentation",
                entrySlug ?? "index",
                cancellationToken);

            stopwatch.Stop();

            // A failure in any upload above lands in the catch, marking the build Failed even
            // though the deployment record may already be saved.
            build.Complete(renderedPortal.TotalPageCount, uploadResult.TotalSizeBytes, stopwatch.ElapsedMilliseconds, uploadResult.BasePath);
            build.SetModified(triggeredByUserId);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Portal build {BuildId} completed: {PageCount} pages, {SizeBytes} bytes, {DurationMs}ms, deployed as {VersionPrefix}",
                build.PublicId, renderedPortal.TotalPageCount, uploadResult.TotalSizeBytes,
                stopwatch.ElapsedMilliseconds, versionPrefix);

            await PublishBuildCompletedEventAsync(
                organizationId, projectId, triggeredByUserId, actorName,
                build.PublicId, documentation.PublicId, docVersion.PublicId,
                docVersion.VersionNumber.ToString(),
                renderedPortal.TotalPageCount, uploadResult.TotalSizeBytes,
                stopwatch.ElapsedMilliseconds, cancellationToken);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Portal build {BuildId} failed after {DurationMs}ms",
                build.PublicId, stopwatch.ElapsedMilliseconds);

            // The message goes into the event and the full exception text into the build record.
            // Pending changes from the failed step are dropped so only the build record is saved.
            foreach (var entry in _dbContext.ChangeTracker.Entries().Where(e => !ReferenceEquals(e.Entity, build)).ToList())
            {
                entry.State = EntityState.Detached;
            }

            build.Fail(ex.Message, ex.ToString());
            build.SetModified(triggeredByUserId);
            // This save does not use the job's token, so the Failed status is stored even when
            // the job is cancelled.
            await _dbContext.SaveChangesAsync(CancellationToken.None);

            await PublishBuildFailedEventAsync(
                organizationId, projectId, triggeredByUserId, actorName,
                build.PublicId, documentation.PublicId, docVersion.PublicId,
                docVersion.VersionNumber.ToString(), ex.Message,
                stopwatch.ElapsedMilliseconds, CancellationToken.None);
        }
    }

    private async Task PublishBuildCompletedEventAsync(
        long organizationId, long projectId, long actorUserId, string actorName,
        Guid buildPublicId, Guid docPublicId, Guid versionPublicId, string versionLabel,
        int pageCount, long fileSizeBytes, long durationMs, CancellationToken ct)
    {
        // A publish failure is only logged, so the build's stored outcome never depends on the
        // event being delivered.
        try
        {
            await _publisher.Publish(
                PortalBuildLifecycleEvent.BuildCompleted(
                    organizationId, projectId, actorUserId, actorName,
                    buildPublicId, docPublicId, versionPublicId, versionLabel,
                    pageCount, fileSizeBytes, durationMs),
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish portal.build.completed event for build {BuildId}", buildPublicId);
        }
    }

    private async Task PublishBuildFailedEventAsync(
        long organizationId, long projectId, long actorUserId, string actorName,
        Guid buildPublicId, Guid docPublicId, Guid versionPublicId, string versionLabel,
        string errorMessage, long durationMs, CancellationToken ct)
    {
        // A publish failure is only logged, as with the completed event.
        try
        {
            await _publisher.Publish(
                PortalBuildLifecycleEvent.BuildFailed(
                    organizationId, projectId, actorUserId, actorName,
                    buildPublicId, docPublicId, versionPublicId, versionLabel,
                    errorMessage, durationMs),
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish portal.build.failed event for build {BuildId}", buildPublicId);
        }
    }
}
