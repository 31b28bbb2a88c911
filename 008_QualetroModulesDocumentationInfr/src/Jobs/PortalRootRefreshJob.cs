/*
 * Refreshes the version-less root of a published portal from its current default deployment. It
 * loads the non-deleted documentation, finds the deployment flagged IsDefault, renders that
 * version with the clean-root renderer and uploads the result with no version prefix. It then
 * rewrites the root entry page. Only blob storage is written: no database change is saved, so
 * reruns just overwrite the same root blobs.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Background job that regenerates the version-less root files for a portal.
/// Enqueued by UpdateDocumentationCommand whenever SiteTitle or SiteDescription changes.
/// DisableConcurrentExecution(300) keeps runs from overlapping, waiting up to 300s for the lock.
/// No-op if the documentation has no active default deployment.
/// </summary>
[AutomaticRetry(Attempts = 3)]
[DisableConcurrentExecution(timeoutInSeconds: 300)]
public sealed class PortalRootRefreshJob
{
  private readonly DocumentationDbContext _dbContext;
  private readonly IPortalRenderer _portalRenderer;
  private readonly IPortalBlobStorageService _blobStorageService;
  private readonly ILogger<PortalRootRefreshJob> _logger;

  public PortalRootRefreshJob(
      DocumentationDbContext dbContext,
      IPortalRenderer portalRenderer,
      IPortalBlobStorageService blobStorageService,
      ILogger<PortalRootRefreshJob> logger)
  {
    _dbContext = dbContext;
    _portalRenderer = portalRenderer;
    _blobStorageService = blobStorageService;
    _logger = logger;
  }

  public async Task ExecuteAsync(long documentationId, CancellationToken cancellationToken)
  {
    var documentation = await _dbContext.Documentations
        .FirstOrDefaultAsync(d => d.Id == documentationId && !d.IsDeleted, cancellationToken);

    if (documentation is null)
    {
      _logger.LogWarning("PortalRootRefreshJob: documentation {DocumentationId} not found — skipping", documentationId);
      return;
    }

    // Only a deployment flagged IsDefault counts. Unlike the build job, there is no fallback to
    // another deployment, so a documentation whose deployments are all non-default is skipped.
    var defaultDeployment = await _dbContext.PortalDeployments
        .FirstOrDefaultAsync(d => d.DocumentationId == documentationId && d.IsDefault, cancellationToken);

    if (defaultDeployment is null)
    {
      _logger.LogInformation(
          "PortalRootRefreshJob: no default deployment for documentation {DocId} — skipping",
          documentation.PublicId);
      return;
    }

    // Rendering finishes before any upload, so a renderer exception leaves the existing root blobs
    // untouched. The attribute above then lets Hangfire retry the job up to three times.
    var cleanPortal = await _portalRenderer.RenderPortalCleanRootAsync(
        defaultDeployment.DocVersionId, defaultDeployment.VersionNumber, cancellationToken);

    await _blobStorageService.UploadPortalAsync(documentation.PublicId, cleanPortal, cancellationToken);

    // This runs after the clean portal upload. A null manifest or entry slug falls back to
    // "index", and a null site title to "API Documentation".
    await _blobStorageService.UploadRootEntryPageAsync(
        documentation.PublicId,
        defaultDeployment.VersionNumber,
        documentation.SiteTitle ?? "API Documentation",
        cleanPortal.NewManifest?.EntrySlug ?? "index",
        cancellationToken);

    _logger.LogInformation(
        "PortalRootRefreshJob: clean root refreshed for documentation {DocId} (v{VersionNumber}, {PageCount} pages)",
        documentation.PublicId, defaultDeployment.VersionNumber, cleanPortal.TotalPageCount);
  }
}
