/*
 * Contract for the blob storage of each documentation site, keyed by its public id. It covers
 * published portal files, build manifests, fonts, branding assets, draft doc images,
 * version-scoped output with a versions manifest and root files, expiring previews, and reads of
 * preview and published blobs. Portal upload and both manifest operations come in two overloads,
 * one site-wide and one taking a versionPrefix, so callers choose between an unversioned layout
 * and per-version locations.
 */
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IPortalBlobStorageService
{
    Task<PortalUploadResult> UploadPortalAsync(Guid documentationPublicId, RenderedPortal portal, CancellationToken ct = default);
    Task DeletePortalAsync(Guid documentationPublicId, CancellationToken ct = default);
    Task<BuildManifest?> GetBuildManifestAsync(Guid documentationPublicId, CancellationToken ct = default);
    Task UploadBuildManifestAsync(Guid documentationPublicId, BuildManifest manifest, CancellationToken ct = default);
    /// <summary>
    /// Font and branding uploads return a long, while the doc image upload below returns a string.
    /// </summary>
    Task<long> UploadFontAsync(Guid documentationPublicId, string fileName, byte[] fontData, CancellationToken ct = default);
    Task DeleteFontBlobAsync(Guid documentationPublicId, string relativePath, CancellationToken ct = default);
    Task<long> UploadBrandingAssetAsync(Guid documentationPublicId, string fileName, byte[] data, string contentType, CancellationToken ct = default);
    Task DeleteBrandingBlobAsync(Guid documentationPublicId, string relativePath, CancellationToken ct = default);
    /// <summary>Uploads a draft markdown embed asset with no file-size cap.</summary>
    Task<string> UploadDocImageAsync(Guid documentationPublicId, string fileName, byte[] data, string contentType, CancellationToken ct = default);
    /// <summary>Lists draft embed blobs with their content types for manifest metadata.</summary>
    Task<IReadOnlyList<DocImageBlob>> ListDocImageBlobsAsync(Guid documentationPublicId, CancellationToken ct = default);
    /// <summary>
    /// This overload scopes the upload to one version through versionPrefix, unlike the site-wide
    /// overload above.
    /// </summary>
    Task<PortalUploadResult> UploadPortalAsync(Guid documentationPublicId, string versionPrefix, RenderedPortal portal, CancellationToken ct = default);
    Task UploadVersionsManifestAsync(Guid documentationPublicId, List<VersionManifestEntry> versions, CancellationToken ct = default);
    /// <summary>
    /// The root entry page takes the default version number, the site title and an entry slug, so
    /// it can point into the default version. The root SEO upload below takes only the version
    /// number.
    /// </summary>
    Task UploadRootEntryPageAsync(Guid documentationPublicId, int defaultVersionNumber, string siteTitle, string entrySlug, CancellationToken ct = default);
    Task UploadRootSeoFilesAsync(Guid documentationPublicId, int defaultVersionNumber, CancellationToken ct = default);
    Task DeleteVersionAsync(Guid documentationPublicId, string versionPrefix, CancellationToken ct = default);
    Task<BuildManifest?> GetBuildManifestAsync(Guid documentationPublicId, string versionPrefix, CancellationToken ct = default);
    Task UploadBuildManifestAsync(Guid documentationPublicId, string versionPrefix, BuildManifest manifest, CancellationToken ct = default);

    /// <summary>
    /// expiresIn sets the preview's lifetime. IPreviewTokenService.Protect takes a TimeSpan
    /// lifetime of the same kind for its tokens.
    /// </summary>
    Task<PortalPreviewUploadResult> UploadPreviewAsync(
        Guid documentationPublicId,
        RenderedPortal portal,
        TimeSpan expiresIn,
        CancellationToken ct = default);

    Task DeletePreviewAsync(Guid documentationPublicId, CancellationToken ct = default);
    Task<PreviewBlobDownload?> DownloadPreviewBlobAsync(Guid documentationPublicId, string blobPath, CancellationToken ct = default);
    Task<PortalBlobDownload?> DownloadPublishedBlobAsync(Guid documentationPublicId, string blobPath, CancellationToken ct = default);
    /// <summary>
    /// ifNoneMatch is nullable, so a caller without a cached ETag can pass null. The result type
    /// differs from the nullable download results above.
    /// </summary>
    Task<PortalBlobResult> FetchPublishedBlobAsync(Guid documentationPublicId, string blobPath, string? ifNoneMatch, CancellationToken ct = default);
    Task<bool> PublishedBlobExistsAsync(Guid documentationPublicId, string blobPath, CancellationToken ct = default);
}
