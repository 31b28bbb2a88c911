using System.Diagnostics;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that builds a portal preview for a specific (Documentation, DocVersion) and uploads it
/// to temporary preview blob storage. The preview is accessible via an encrypted token URL.
///
/// Flow:
///   1. Load the PortalPreview record and mark it Building
///   2. Delete any previous preview blobs for the documentation
///   3. Generate an encrypted preview token and derive the preview base path from it
///   4. Render the portal for the version under that base path
///   5. Upload the rendered portal as a preview
///   6. Complete the preview with the entry page URL and expiry timestamp
///
/// On any unhandled exception the preview status is set to Failed.
/// Hangfire will NOT automatically retry — the user must re-trigger.
/// </summary>
[AutomaticRetry(Attempts = 0)]
public sealed class PortalPreviewJob
{
  /// <summary>
  /// The same lifetime is applied to the token and to the uploaded preview, so both expire
  /// together.
  /// </summary>
  private static readonly TimeSpan PreviewExpiresIn = TimeSpan.FromHours(1);

  private readonly DocumentationDbContext _dbContext;
  private readonly IPortalRenderer _portalRenderer;
  private readonly IPortalBlobStorageService _blobStorageService;
  private readonly IPreviewTokenService _previewTokenService;
  private readonly ILogger<PortalPreviewJob> _logger;

  public PortalPreviewJob(
    DocumentationDbContext dbContext,
    IPortalRenderer portalRenderer,
    IPortalBlobStorageService blobStorageService,
    IPreviewTokenService previewTokenService,
    ILogger<PortalPreviewJob> logger)
  {
    _dbContext = dbContext;
    _portalRenderer = portalRenderer;
    _blobStorageService = blobStorageService;
    _previewTokenService = previewTokenService;
    _logger = logger;
  }

  /// <param name="portalPreviewId">The Id of the PortalPreview record created by TriggerPreviewCommand.</param>
  /// <param name="triggeredByUserId">External PublicId of the user who triggered the preview — stored in audit fields.</param>
  /// <param name="cancellationToken"></param>
  public async Task ExecuteAsync(long portalPreviewId, long triggeredByUserId, CancellationToken cancellationToken)
  {
    var preview = await _dbContext.PortalPreviews
      .FirstOrDefaultAsync(p => p.Id == portalPreviewId, cancellationToken);

    if (preview is null)
    {
      _logger.LogWarning("PortalPreviewJob: preview {PreviewId} not found — skipping", portalPreviewId);
      return;
    }

    // Only a Queued preview runs; repeats and already-started previews are skipped.
    if (preview.Status != PortalPreviewStatus.Queued)
    {
      _logger.LogWarning(
          "PortalPreviewJob: preview {PreviewId} is '{Status}', expected Queued — skipping",
          preview.PublicId, preview.Status);
      return;
    }

    var documentation = await _dbContext.Documentations
        .FirstOrDefaultAsync(d => d.Id == preview.DocumentationId && !d.IsDeleted, cancellationToken);

    var docVersion = await _dbContext.DocVersions
        .FirstOrDefaultAsync(v => v.Id == preview.DocVersionId && !v.IsDeleted, cancellationToken);

    if (documentation is null || docVersion is null)
    {
      // Unlike the build job, Fail is called here without Start first.
      preview.Fail("Documentation or version no longer exists.");
      preview.SetModified(triggeredByUserId);
      await _dbContext.SaveChangesAsync(cancellationToken);
      _logger.LogWarning(
          "PortalPreviewJob: doc/version gone for preview {PreviewId} — marked Failed",
          preview.PublicId);
      return;
    }

    // Saved before the try block, so a failure here leaves the preview Queued.
    preview.Start();
    preview.SetModified(triggeredByUserId);
    await _dbContext.SaveChangesAsync(cancellationToken);

    var stopwatch = Stopwatch.StartNew();

    try
    {
      // Clear any previous preview blobs before rendering the new one
      await _blobStorageService.DeletePreviewAsync(documentation.PublicId, cancellationToken);

      // Generate token first — needed to derive the preview base path before rendering
      var tokenValue = _previewTokenService.Protect(documentation.PublicId, PreviewExpiresIn);
      // The token is part of the path, so every link the renderer writes carries it; a new token
      // means a new path and needs a fresh render.
      var previewBasePath = $"/api/portal/preview/{tokenValue}";

      var renderedPortal = await _portalRenderer.RenderPortalAsync(
          docVersion.Id, previewBasePath, cancellationToken);

      // An empty render fails without uploading, but the old preview blobs are already deleted by
      // this point.
      if (renderedPortal.TotalPageCount == 0)
      {
        preview.Fail("This version has no content yet. Add a page before previewing.");
        preview.SetModified(triggeredByUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return;
      }

      var uploadResult = await _blobStorageService.UploadPreviewAsync(
          documentation.PublicId, renderedPortal, PreviewExpiresIn, cancellationToken);

      stopwatch.Stop();

      // Point at the Starlight entry page, not the raw marker portal index
      var previewUrl = $"{previewBasePath}/{uploadResult.IndexBlobPath}";

      // The expiry stored is the one the upload reports, not one computed here.
      preview.Complete(previewUrl, uploadResult.ExpiresAt, renderedPortal.TotalPageCount);
      preview.SetModified(triggeredByUserId);
      await _dbContext.SaveChangesAsync(cancellationToken);

      _logger.LogInformation(
          "Portal preview {PreviewId} completed for documentation {DocId}: {PageCount} pages in {DurationMs}ms",
          preview.PublicId, documentation.PublicId, renderedPortal.TotalPageCount, stopwatch.ElapsedMilliseconds);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Portal preview {PreviewId} failed for documentation {DocId}",
          preview.PublicId, documentation.PublicId);

      preview.Fail(ex.Message);
      preview.SetModified(triggeredByUserId);
      // CancellationToken.None lets the Failed status be saved even when the failure was caused by
      // cancellation.
      await _dbContext.SaveChangesAsync(CancellationToken.None);
    }
  }
}
