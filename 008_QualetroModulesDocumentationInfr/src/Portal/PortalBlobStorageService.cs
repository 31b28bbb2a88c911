/*
 * Stores rendered documentation portals in Azure Blob Storage and reads them back. A publish
 * builds one deferred upload delegate per file and splits them into two lists: shared files and
 * assets in one, pages and their Markdown shadows in the other. Each list is drained through a
 * semaphore-bounded executor that returns byte counts, and the build manifest is written only
 * after both lists finish. Every blob path starts with the documentation's public id, sometimes
 * followed by a version prefix, so deleting by that prefix removes a whole portal or version.
 * Previews go to a separate private container. Published reads turn a 404 into null or a NotFound
 * result and support If-None-Match revalidation.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Public methods resolve their container client from the injected service client on each call and
/// keep no per-portal fields. The only shared mutable state is the static embedded-script cache,
/// which is a ConcurrentDictionary.
/// </summary>
public class PortalBlobStorageService : IPortalBlobStorageService
{
    /// <summary>
    /// Published container. When this class creates it, it gets blob-level public read access:
    /// individual blobs can be read anonymously by URL, but the container cannot be listed
    /// anonymously.
    /// </summary>
    private const string ContainerName = "portals";
    /// <summary>
    /// Preview container. It is created with PublicAccessType.None, so its blobs are read through
    /// this service, for example DownloadPreviewBlobAsync, not through anonymous URLs.
    /// </summary>
    private const string PreviewContainerName = "portal-previews";

    /// <summary>
    /// Maximum number of concurrent blob operations (uploads or deletes) per portal operation.
    /// Prevents connection/file-handle exhaustion on portals with hundreds of pages.
    /// </summary>
    private const int MaxParallelDeletes = 16;
    /// <summary>
    /// Used by UploadAllThrottledAsync as both the initial and the maximum semaphore count. Each
    /// batch call creates its own semaphore, so two publishes running at once can each have up to
    /// 16 uploads in flight.
    /// </summary>
    private const int MaxParallelUploads = 16;

    // Static asset caching. Assets under _astro/ carry content-hashed filenames
    // and are safe to cache immutably; everything else keeps a short revalidation
    // cache so publishes propagate within a minute.
    private const string DefaultCacheControl = "public, max-age=60";
    /// <summary>
    /// 31536000 seconds is 365 days. This value is chosen only through AssetCacheControl, and only
    /// for relative paths that start with _astro/.
    /// </summary>
    private const string ImmutableCacheControl = "public, max-age=31536000, immutable";

    /// <summary>
    /// Compact camelCase options used both to write and to read build-manifest.json, so the two
    /// directions match. Changing the naming policy would leave properties at their default values
    /// when older manifests are deserialized, because property matching is case-sensitive by
    /// default.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    // Pretty-printed writer for versions.json: an indented JSON array of version entries.
    private static readonly JsonSerializerOptions VersionsManifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    // First-call cache for embedded JS resources. The reads are deterministic for the
    // lifetime of the process, so caching the string avoids re-opening a stream per
    // portal publish.
    private static readonly ConcurrentDictionary<string, string?> EmbeddedJsCache = new();

    /// <summary>
    /// Injected under the "public-assets" key, so every container and blob here belongs to
    /// whichever storage account is registered under that key.
    /// </summary>
    private readonly BlobServiceClient _blobServiceClient;
    private readonly ILogger<PortalBlobStorageService> _logger;

    public PortalBlobStorageService(
        [FromKeyedServices("public-assets")] BlobServiceClient blobServiceClient,
        ILogger<PortalBlobStorageService> logger)
    {
        _blobServiceClient = blobServiceClient;
        _logger = logger;
    }

    /// <summary>
    /// Publishes an unversioned portal under {docId}/. Shared files and assets are rewritten every
    /// time; pages marked Unchanged are skipped. Returns the container-qualified base path and the
    /// sum of bytes actually written. For example, three changed pages of 10 KB each plus 50 KB of
    /// other files report 80 KB, however many unchanged pages the portal has.
    /// </summary>
    public async Task<PortalUploadResult> UploadPortalAsync(
        Guid documentationPublicId,
        RenderedPortal portal,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        // Idempotent: creates the container with blob-level public access on first use and does
        // nothing if it already exists.
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        var basePath = documentationPublicId.ToString();
        // Assigned once, after both batches complete. It counts only bytes written by this call,
        // not the full size of the stored portal.
        long totalSizeBytes = 0;

        // Collect every blob we need to write into a single upload list, then drain it with
        // bounded parallelism. Each upload is independent so this is safe.
        var uploadTasks = new List<Func<Task<long>>>();

        // Pages go in their own list, which is drained only after the shared-file list. The page
        // batch therefore starts only when every non-page upload has succeeded.
        var pageUploadTasks = new List<Func<Task<long>>>();

        foreach (var page in portal.Pages)
        {
            // Unchanged pages are skipped here and again in the Markdown loop below, so both the
            // HTML blob and the .md blob from an earlier publish are left untouched.
            if (page.Unchanged)
                continue;

            // The lambda captures the foreach variable, which C# makes fresh on each iteration, so
            // every delegate uploads its own page even though it runs later.
            pageUploadTasks.Add(() => UploadPageAsync(containerClient, basePath, page, ct));
        }

        // navigation.json is always written. The optional files below are skipped when null or
        // empty, and nothing here deletes a copy left by an earlier publish.
        uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/navigation.json", portal.NavigationJson, "application/json; charset=utf-8", ct, DefaultCacheControl));
        if (!string.IsNullOrEmpty(portal.ThemeCss))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/assets/theme.css", portal.ThemeCss, "text/css; charset=utf-8", ct, DefaultCacheControl));
        }
        if (!string.IsNullOrEmpty(portal.SearchIndexJson))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/search-index.json", portal.SearchIndexJson, "application/json; charset=utf-8", ct, DefaultCacheControl));
        }

        // Embedded feedback widget JS — uploaded so rendered pages can reference it.
        var feedbackJs = LoadEmbeddedJsResource("feedback-widget.js");
        // Null means no matching embedded resource was found; the script is then not uploaded, and
        // the publish continues without error.
        if (feedbackJs != null)
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/assets/feedback-widget.js", feedbackJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl));
        }

        // Embedded docs analytics JS.
        var analyticsJs = LoadEmbeddedJsResource("docs-analytics.js");
        if (analyticsJs != null)
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/assets/docs-analytics.js", analyticsJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.SitemapXml))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/sitemap.xml", portal.SitemapXml, "application/xml; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.RobotsTxt))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/robots.txt", portal.RobotsTxt, "text/plain; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.LlmsTxt))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/llms.txt", portal.LlmsTxt, "text/plain; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.LlmsFullTxt))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/llms-full.txt", portal.LlmsFullTxt, "text/plain; charset=utf-8", ct, DefaultCacheControl));
        }

        // Per-page raw Markdown shadows. Path: /{docId}/{slug}/index.md
        foreach (var page in portal.Pages)
        {
            if (page.Unchanged)
                continue;
            // Pages with no Markdown get no .md blob; an .md blob already at that path is not
            // removed.
            if (string.IsNullOrEmpty(page.MarkdownContent))
                continue;

            // The path is computed before the lambda is created. For example, slug getting-started
            // gives {docId}/getting-started/index.md, next to the index.html that UploadPageAsync
            // writes.
            var mdPath = $"{basePath}/{page.Slug}/index.md";
            // The null-forgiving operator rests on the IsNullOrEmpty check above; the closure
            // reads the same page instance later.
            pageUploadTasks.Add(() => UploadTextAsync(
                containerClient,
                mdPath,
                page.MarkdownContent!,
                "text/markdown; charset=utf-8",
                ct,
                DefaultCacheControl
            ));
        }

        // A null AssetFiles collection is treated as empty. Each asset's cache header comes from
        // AssetCacheControl, so content-hashed _astro/ files get the one-year immutable header and
        // all other assets get the 60-second one.
        foreach (var asset in portal.AssetFiles ?? Array.Empty<RenderedAssetFile>())
        {
            uploadTasks.Add(() => UploadBinaryAsync(
                containerClient,
                $"{basePath}/{asset.RelativePath}",
                asset.Content,
                asset.ContentType,
                ct,
                AssetCacheControl(asset.RelativePath)
            ));
        }

        // The batches are awaited one after the other. If any asset upload throws, Task.WhenAll
        // rethrows here, no page is uploaded, and the manifest below is not written.
        var assetSizes = await UploadAllThrottledAsync(uploadTasks, ct);
        var pageSizes = await UploadAllThrottledAsync(pageUploadTasks, ct);

        // Each array holds one byte count per blob, in input order. For example, {1200, 800} and
        // {5000} sum to 7000.
        totalSizeBytes = assetSizes.Sum() + pageSizes.Sum();

        // Upload updated build manifest if present
        if (portal.NewManifest is not null)
        {
            // Written last, only after every blob upload has succeeded. A failed publish therefore
            // leaves the previous manifest in place instead of one listing hashes for pages that
            // never reached storage.
            await UploadBuildManifestAsync(documentationPublicId, portal.NewManifest, ct);
        }

        // Counted from the page list. The total and skipped counts in the log come from the
        // portal's own properties, so the three numbers are not checked against each other.
        var uploadedPages = portal.Pages.Count(p => !p.Unchanged);
        _logger.LogInformation(
            "Uploaded portal for documentation {DocumentationId}: {UploadedCount}/{TotalCount} pages ({SkippedCount} unchanged), {TotalSize} bytes",
            documentationPublicId, uploadedPages, portal.TotalPageCount, portal.SkippedPageCount, totalSizeBytes);

        // The container name is prefixed to the blob path, for example portals/{docId}.
        return new PortalUploadResult(
            BasePath: $"portals/{basePath}",
            TotalSizeBytes: totalSizeBytes);
    }

    // ── Version-prefixed portal upload ───────────────

    /// <summary>
    /// Uploads all portal files to per-version blob paths.
    /// Path: {docPublicId}/{versionPrefix}/{navigation.json, {slug}/index.html, ...}
    /// </summary>
    public async Task<PortalUploadResult> UploadPortalAsync(
        Guid documentationPublicId,
        string versionPrefix,
        RenderedPortal portal,
        CancellationToken ct = default)
    {
        // Same container setup as the unversioned overload. Only the base path and the manifest
        // location differ.
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // Version-prefixed base path for portal files
        var basePath = $"{documentationPublicId}/{versionPrefix}";
        long totalSizeBytes = 0;

        // Same drain pattern as the base overload above: collect everything, then upload in
        // parallel batches.
        var uploadTasks = new List<Func<Task<long>>>();
        // Separate from uploadTasks for the same reason as in the unversioned overload: pages
        // start only after every shared file and asset has been stored.
        var pageUploadTasks = new List<Func<Task<long>>>();

        foreach (var page in portal.Pages)
        {
            if (page.Unchanged)
                continue;

            // Page HTML goes to {docId}/{versionPrefix}/{slug}/index.html. For example, prefix v3
            // and slug intro give {docId}/v3/intro/index.html.
            pageUploadTasks.Add(() => UploadPageAsync(containerClient, basePath, page, ct));
        }

        uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/navigation.json", portal.NavigationJson, "application/json; charset=utf-8", ct, DefaultCacheControl));
        if (!string.IsNullOrEmpty(portal.ThemeCss))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/assets/theme.css", portal.ThemeCss, "text/css; charset=utf-8", ct, DefaultCacheControl));
        }
        if (!string.IsNullOrEmpty(portal.SearchIndexJson))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/search-index.json", portal.SearchIndexJson, "application/json; charset=utf-8", ct, DefaultCacheControl));
        }

        // Embedded feedback widget JS — uploaded so rendered pages can reference it.
        var feedbackJs = LoadEmbeddedJsResource("feedback-widget.js");
        if (feedbackJs != null)
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/assets/feedback-widget.js", feedbackJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl));
        }

        // Embedded docs analytics JS.
        var analyticsJs = LoadEmbeddedJsResource("docs-analytics.js");
        if (analyticsJs != null)
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/assets/docs-analytics.js", analyticsJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.SitemapXml))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/sitemap.xml", portal.SitemapXml, "application/xml; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.RobotsTxt))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/robots.txt", portal.RobotsTxt, "text/plain; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.LlmsTxt))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/llms.txt", portal.LlmsTxt, "text/plain; charset=utf-8", ct, DefaultCacheControl));
        }

        if (!string.IsNullOrEmpty(portal.LlmsFullTxt))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{basePath}/llms-full.txt", portal.LlmsFullTxt, "text/plain; charset=utf-8", ct, DefaultCacheControl));
        }

        // Per-page raw Markdown shadow (version-scoped).
        foreach (var page in portal.Pages)
        {
            if (page.Unchanged)
                continue;
            if (string.IsNullOrEmpty(page.MarkdownContent))
                continue;

            // The Markdown shadow sits next to the version-scoped HTML page, so both share the
            // prefix that DeleteVersionAsync removes.
            var mdPath = $"{basePath}/{page.Slug}/index.md";
            pageUploadTasks.Add(() => UploadTextAsync(
                containerClient,
                mdPath,
                page.MarkdownContent!,
                "text/markdown; charset=utf-8",
                ct,
                DefaultCacheControl
            ));
        }

        foreach (var asset in portal.AssetFiles ?? Array.Empty<RenderedAssetFile>())
        {
            uploadTasks.Add(() => UploadBinaryAsync(
                containerClient,
                $"{basePath}/{asset.RelativePath}",
                asset.Content,
                asset.ContentType,
                ct,
                AssetCacheControl(asset.RelativePath)
            ));
        }

        // Both batches must succeed before the version manifest is written; an exception in either
        // ends the method there.
        var assetSizes = await UploadAllThrottledAsync(uploadTasks, ct);
        var pageSizes = await UploadAllThrottledAsync(pageUploadTasks, ct);

        totalSizeBytes = assetSizes.Sum() + pageSizes.Sum();

        // Upload updated build manifest if present
        if (portal.NewManifest is not null)
        {
            // Writes {docId}/{versionPrefix}/build-manifest.json, which the versioned
            // GetBuildManifestAsync overload reads back.
            await UploadBuildManifestAsync(documentationPublicId, versionPrefix, portal.NewManifest, ct);
        }

        // Counts pages whose HTML was written; Markdown shadows are not counted separately.
        var uploadedPages = portal.Pages.Count(p => !p.Unchanged);
        _logger.LogInformation(
            "Uploaded portal for documentation {DocumentationId}/{VersionPrefix}: {UploadedCount}/{TotalCount} pages ({SkippedCount} unchanged), {TotalSize} bytes",
            documentationPublicId, versionPrefix, uploadedPages, portal.TotalPageCount, portal.SkippedPageCount, totalSizeBytes);

        return new PortalUploadResult(
            BasePath: $"portals/{basePath}",
            TotalSizeBytes: totalSizeBytes);
    }

    // ── versions.json upload (per-documentation version switcher registry) ──

    /// <summary>
    /// Writes <c>{docPublicId}/versions.json</c> with the JSON-serialized list of version entries
    /// (pretty-printed). Also uploads the version-switcher.js asset alongside.
    /// </summary>
    public async Task UploadVersionsManifestAsync(
        Guid documentationPublicId,
        List<VersionManifestEntry> versions,
        CancellationToken ct = default)
    {
        // The registry lives at the documentation root, outside any version prefix.
        // DeleteVersionAsync therefore leaves it in place, and DeletePortalAsync removes it along
        // with everything else.
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // An empty list serializes as [] and still overwrites any existing registry.
        var json = JsonSerializer.Serialize(versions, VersionsManifestJsonOptions);
        var blobPath = $"{documentationPublicId}/versions.json";

        // With the 60-second cache header, clients may see the previous version list for up to a
        // minute.
        await UploadTextAsync(containerClient, blobPath, json, "application/json; charset=utf-8", ct, DefaultCacheControl);

        var switcherJs = LoadEmbeddedJsResource("version-switcher.js");
        if (switcherJs != null)
        {
            // The switcher script goes to the root assets folder shared by all versions, not to a
            // versioned folder, and is written only when the embedded resource is found.
            await UploadTextAsync(containerClient, $"{documentationPublicId}/assets/version-switcher.js", switcherJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl);
        }

        _logger.LogInformation(
            "Uploaded versions.json for documentation {DocumentationId}: {VersionCount} versions",
            documentationPublicId, versions.Count);
    }

    /// <summary>
    /// Builds an HTML redirect stub for the documentation site root that immediately
    /// redirects the visitor to <paramref name="redirectPath"/>.
    /// </summary>
    private static string BuildRedirectStubHtml(string redirectPath, string title = "Redirecting…")
    {
        // A raw string with $$ interpolation: single braces stay literal and only {{...}} holes
        // are filled. The title is HTML-encoded. redirectPath is used three times: a zero-delay
        // meta refresh, a fallback link, and location.replace, which also keeps the stub out of
        // browser history.
        return $$"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
                <meta charset="utf-8">
                <meta http-equiv="refresh" content="0;url={{redirectPath}}">
                <title>{{WebUtility.HtmlEncode(title)}}</title>
            </head>
            <body>
                <p>Redirecting to <a href="{{redirectPath}}">latest documentation</a>...</p>
                <script>window.location.replace("{{redirectPath}}");</script>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Uploads the root entry page for the root documentation path.
    /// The root home page is a copy of the entry-page blob, so that the site root renders
    /// the home page directly. If the entry page doesn't exist yet, a redirect stub is uploaded.
    /// </summary>
    public async Task UploadRootEntryPageAsync(
        Guid documentationPublicId,
        int defaultVersionNumber,
        string siteTitle,
        string entrySlug,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // A blank or whitespace entry slug falls back to index, so the source becomes
        // {docId}/index/index.html.
        var slug = string.IsNullOrWhiteSpace(entrySlug) ? "index" : entrySlug;
        // The root page is overwritten on every call, whether the copy or the stub is used.
        var blobPath = $"{documentationPublicId}/index.html";

        // Copy the entry page to the root index.html so /{docPublicId}/ serves the real home page.
        var sourceBlobClient = containerClient.GetBlobClient(
            $"{documentationPublicId}/{slug}/index.html");
        // The source is looked up under the unversioned path {docId}/{slug}/index.html;
        // defaultVersionNumber appears only in the log messages.
        if (await sourceBlobClient.ExistsAsync(ct))
        {
            var download = await sourceBlobClient.DownloadContentAsync(ct);
            // The bytes are copied once. A later change to the entry page does not reach the root
            // copy until this method runs again.
            await UploadBinaryAsync(containerClient, blobPath, download.Value.Content.ToArray(), "text/html; charset=utf-8", ct, DefaultCacheControl);

            _logger.LogInformation(
                "Uploaded root entry page copy for documentation {DocumentationId} → v{DefaultVersion} ({Slug})",
                documentationPublicId, defaultVersionNumber, slug);
        }
        else
        {
            // Fallback: upload HTML redirect stub if the entry page doesn't exist yet.
            var html = BuildRedirectStubHtml($"/{slug}/index.html", siteTitle);
            // The stub points at the absolute path /{slug}/index.html and uses siteTitle as its
            // page title.
            await UploadTextAsync(containerClient, blobPath, html, "text/html; charset=utf-8", ct, DefaultCacheControl);

            _logger.LogInformation(
                "Uploaded root redirect stub for documentation {DocumentationId} → v{DefaultVersion} (entry page blob not found)",
                documentationPublicId, defaultVersionNumber);
        }
    }

    /// <summary>
    /// Copies robots.txt, sitemap.xml, llms.txt, llms-full.txt from the default version
    /// to the root documentation path so /{docPublicId}/robots.txt etc. return real content.
    /// Silently skips any file that doesn't exist in the default version.
    /// </summary>
    public async Task UploadRootSeoFilesAsync(
        Guid documentationPublicId,
        int defaultVersionNumber,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // Fixed list of four files. Each is copied independently, so a missing file does not stop
        // the others.
        var seoFiles = new[] { "robots.txt", "sitemap.xml", "llms.txt", "llms-full.txt" };
        var copied = 0;

        foreach (var file in seoFiles)
        {
            // The source uses the v{number} prefix. For example, defaultVersionNumber 2 reads
            // {docId}/v2/robots.txt and writes {docId}/robots.txt.
            var sourceBlobClient = containerClient.GetBlobClient(
                $"{documentationPublicId}/v{defaultVersionNumber}/{file}");

            if (!await sourceBlobClient.ExistsAsync(ct))
                continue;

            // The whole file is downloaded into memory. The stream's using scope ends with each
            // loop iteration, so it is disposed before the next file.
            var download = await sourceBlobClient.DownloadContentAsync(ct);
            var destBlobClient = containerClient.GetBlobClient($"{documentationPublicId}/{file}");
            using var stream = download.Value.Content.ToStream();
            // Keeps the source blob's content type but resets Cache-Control to the 60-second
            // default.
            await destBlobClient.UploadAsync(stream, new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = download.Value.Details.ContentType,
                    CacheControl = DefaultCacheControl,
                },
            }, ct);
            // copied counts only files that existed. For example, a version without llms-full.txt
            // logs 3.
            copied++;
        }

        _logger.LogInformation(
            "Uploaded {Count} root SEO files for documentation {DocumentationId} → v{DefaultVersion}",
            copied, documentationPublicId, defaultVersionNumber);
    }

    /// <summary>
    /// Deletes blobs for a single version under {docPublicId}/{versionPrefix}/.
    /// </summary>
    public async Task DeleteVersionAsync(
        Guid documentationPublicId,
        string versionPrefix,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        // The trailing slash keeps prefix v1 from also matching v10 or v11.
        var prefix = $"{documentationPublicId}/{versionPrefix}/";

        await DeleteByPrefixAsync(containerClient, prefix, ct);

        _logger.LogInformation(
            "Deleted version {VersionPrefix} files for documentation {DocumentationId}",
            versionPrefix, documentationPublicId);
    }

    public async Task DeletePortalAsync(Guid documentationPublicId, CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        // No trailing slash: every blob whose name starts with the id text is removed. This
        // includes root files such as versions.json, index.html and build-manifest.json, as well
        // as every version folder.
        var prefix = $"{documentationPublicId}";

        await DeleteByPrefixAsync(containerClient, prefix, ct);

        _logger.LogInformation(
            "Deleted portal files for documentation {DocumentationId}",
            documentationPublicId);
    }

    /// <summary>
    /// Enumerates every blob under <paramref name="prefix"/> and deletes them with bounded
    /// parallelism, so a portal with hundreds of pages doesn't open hundreds of HTTP
    /// connections at once.
    /// </summary>
    private static async Task DeleteByPrefixAsync(
        BlobContainerClient containerClient,
        string prefix,
        CancellationToken ct)
    {
        // Starts with 16 free slots. Each listed blob takes a slot before its delete starts and
        // returns it in finally, so at most 16 deletes are in flight and listing pauses while all
        // slots are busy.
        using var throttle = new SemaphoreSlim(MaxParallelDeletes, MaxParallelDeletes);
        var deletions = new List<Task>();

        // Lists blobs lazily, page by page, filtered on the server by prefix. No metadata is
        // requested, and snapshots, versions and deleted blobs are left out.
        await foreach (var blob in containerClient.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, ct))
        {
            await throttle.WaitAsync(ct);
            var blobName = blob.Name;
            deletions.Add(DeleteOneAsync(containerClient, blobName));

            // The local function captures throttle and ct from the enclosing method. Releasing in
            // finally means a failed delete still frees its slot and cannot stall the loop.
            async Task DeleteOneAsync(BlobContainerClient client, string name)
            {
                try
                {
                    // Using IfExists means a blob already removed by another caller is a no-op
                    // rather than an error.
                    await client.DeleteBlobIfExistsAsync(name, cancellationToken: ct);
                }
                finally
                {
                    throttle.Release();
                }
            }
        }

        // The using disposes the semaphore only after this await, once every started delete has
        // released its slot. If any delete failed, its exception is rethrown here after all
        // deletes finish.
        await Task.WhenAll(deletions);
    }

    /// <summary>
    /// Bounded-parallel executor for a list of upload operations. Returns the size in bytes
    /// of each uploaded blob, in input order.
    /// </summary>
    private static async Task<long[]> UploadAllThrottledAsync(
        IReadOnlyList<Func<Task<long>>> uploads,
        CancellationToken ct)
    {
        // Each call gets its own semaphore, so the limit of 16 applies to one batch, not across
        // batches or callers.
        using var throttle = new SemaphoreSlim(MaxParallelUploads, MaxParallelUploads);
        // Select starts every wrapper when WhenAll enumerates it. Each wrapper waits for a slot
        // before invoking its delegate, so at most 16 delegates run at a time. WhenAll keeps input
        // order in the result array and, if any delegate fails, throws once all have finished.
        return await Task.WhenAll(uploads.Select(async upload =>
        {
            // Waiting with ct lets cancellation stop queued uploads before they start. A cancelled
            // wait throws before the try block, so it never releases a slot it did not take.
            await throttle.WaitAsync(ct);
            try
            {
                return await upload();
            }
            finally
            {
                throttle.Release();
            }
        }));
    }

    /// <summary>
    /// Encodes the page HTML as UTF-8 and writes it with the HTML content type and the 60-second
    /// cache header. It returns the encoded length, which can exceed the string length for
    /// non-ASCII text; for example, é is 2 bytes.
    /// </summary>
    private static async Task<long> UploadPageAsync(
        BlobContainerClient containerClient,
        string basePath,
        RenderedPage page,
        CancellationToken ct)
    {
        // Upload as index.html in a directory named after the slug
        // e.g., /{docPublicId}/getting-started/index.html
        var blobPath = $"{basePath}/{page.Slug}/index.html";
        var bytes = System.Text.Encoding.UTF8.GetBytes(page.HtmlContent);

        var blobClient = containerClient.GetBlobClient(blobPath);
        using var stream = new MemoryStream(bytes);
        // No request conditions are set, so an existing blob at the same path is overwritten.
        await blobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = "text/html; charset=utf-8",
                CacheControl = DefaultCacheControl,
            },
        }, ct);

        return bytes.Length;
    }

    /// <summary>
    /// Reads an embedded JS resource whose name ends in <c>.assets.{fileName}</c>. Returns null
    /// if the resource is missing. Reads are cached process-wide.
    /// </summary>
    private static string? LoadEmbeddedJsResource(string fileName)
    {
        // Under contention GetOrAdd may run the reader more than once, but each run produces the
        // same text. A null result is cached too, so a missing resource is not searched for again.
        return EmbeddedJsCache.GetOrAdd(fileName, ReadEmbeddedJsResource);
    }

    private static string? ReadEmbeddedJsResource(string fileName)
    {
        // Resources are searched only in the assembly that contains this class.
        var assembly = Assembly.GetExecutingAssembly();
        var suffix = $".assets.{fileName}";
        // Also matches the name with hyphens replaced by underscores. For example,
        // feedback-widget.js also matches a resource ending in .assets.feedback_widget.js.
        var suffixNormalized = $".assets.{fileName.Replace('-', '_')}";
        // When several names match, FirstOrDefault takes the first one in manifest order.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix) || n.EndsWith(suffixNormalized));
        if (resourceName is null)
            return null;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return null;
        // StreamReader decodes as UTF-8 by default and follows a byte-order mark if one is
        // present.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Writes the font bytes to the unversioned assets/fonts folder with a woff2 content type
    /// regardless of the file name, and returns the number of bytes written.
    /// </summary>
    public async Task<long> UploadFontAsync(
        Guid documentationPublicId,
        string fileName,
        byte[] fontData,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // Branding fonts land alongside the rest of the portal assets.
        var blobPath = $"{documentationPublicId}/assets/fonts/{fileName}";
        var blobClient = containerClient.GetBlobClient(blobPath);

        using var stream = new MemoryStream(fontData);
        await blobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = "font/woff2",
            },
        }, ct);

        _logger.LogInformation(
            "Uploaded font {FileName} for documentation {DocumentationId}: {Size} bytes",
            fileName, documentationPublicId, fontData.Length);

        return fontData.Length;
    }

    public async Task DeleteFontBlobAsync(Guid documentationPublicId, string relativePath, CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        // relativePath is appended directly after the id with no separator, so it must supply its
        // own leading slash. For example, /assets/fonts/inter.woff2 gives
        // {docId}/assets/fonts/inter.woff2.
        var blobPath = $"{documentationPublicId}{relativePath}";
        var blobClient = containerClient.GetBlobClient(blobPath);

        // A missing blob is not an error; the log line is written either way.
        await blobClient.DeleteIfExistsAsync(cancellationToken: ct);

        _logger.LogInformation(
            "Deleted font blob {BlobPath} for documentation {DocumentationId}",
            blobPath, documentationPublicId);
    }

    // ── Unified branding asset upload (logo / favicon) ───

    public async Task<long> UploadBrandingAssetAsync(
        Guid documentationPublicId,
        string fileName,
        byte[] data,
        string contentType,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // Logos and favicons share assets/branding/; uploading the same file name again replaces
        // the earlier blob.
        var blobPath = $"{documentationPublicId}/assets/branding/{fileName}";
        var blobClient = containerClient.GetBlobClient(blobPath);

        using var stream = new MemoryStream(data);
        await blobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = contentType,
            },
        }, ct);

        _logger.LogInformation(
            "Uploaded branding asset {FileName} for documentation {DocumentationId}: {Size} bytes",
            fileName, documentationPublicId, data.Length);

        return data.Length;
    }

    public async Task DeleteBrandingBlobAsync(Guid documentationPublicId, string relativePath, CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        // Same path rule as DeleteFontBlobAsync: relativePath must start with a slash, because
        // none is added between the id and the path.
        var blobPath = $"{documentationPublicId}{relativePath}";
        var blobClient = containerClient.GetBlobClient(blobPath);

        await blobClient.DeleteIfExistsAsync(cancellationToken: ct);

        _logger.LogInformation(
            "Deleted branding blob {BlobPath} for documentation {DocumentationId}",
            blobPath, documentationPublicId);
    }

    /// <summary>
    /// Unlike the font and branding uploads, this returns the blob's absolute URI rather than its
    /// size.
    /// </summary>
    public async Task<string> UploadDocImageAsync(
        Guid documentationPublicId,
        string fileName,
        byte[] data,
        string contentType,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: ct);

        // Images are stored under the /assets/images/ segment of the portal.
        var blobPath = $"{documentationPublicId}/assets/images/{fileName}";
        var blobClient = containerClient.GetBlobClient(blobPath);

        using var stream = new MemoryStream(data);
        await blobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = contentType,
            },
        }, ct);

        _logger.LogInformation(
            "Uploaded doc image {FileName} for documentation {DocumentationId}: {Size} bytes",
            fileName, documentationPublicId, data.Length);

        // The URI is taken from the blob client, which combines the service endpoint, the
        // container name and the blob path.
        return blobClient.Uri.ToString();
    }

    /// <summary>
    /// Enumerates image blobs under <c>{docId}/assets/images/</c>.
    /// Returns an empty list if the container doesn't exist.
    /// </summary>
    public async Task<IReadOnlyList<DocImageBlob>> ListDocImageBlobsAsync(
        Guid documentationPublicId,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);

        // Checked first, so an account that has never stored a portal returns an empty list
        // instead of failing the listing call.
        bool containerExists = await containerClient.ExistsAsync(ct);
        if (!containerExists)
            return Array.Empty<DocImageBlob>();

        var prefix = $"{documentationPublicId}/assets/images/";
        var results = new List<DocImageBlob>();

        await foreach (var blobItem in containerClient.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, ct))
        {
            // Strips the prefix. For example, {docId}/assets/images/logo.png gives logo.png.
            var fileName = blobItem.Name[prefix.Length..];
            // Skips entries in subfolders, such as thumbs/a.png, so only direct children of the
            // images folder are returned.
            if (fileName.Length == 0 || fileName.Contains('/'))
                continue;

            var blobClient = containerClient.GetBlobClient(blobItem.Name);
            // Each image is fully downloaded, one after another, so time and memory grow with the
            // number and size of the images.
            var download = await blobClient.DownloadContentAsync(ct);
            results.Add(new DocImageBlob(fileName, download.Value.Content.ToArray()));
        }

        return results;
    }

    // ── Preview blob upload (ephemeral staging) ───────────

    public async Task<PortalPreviewUploadResult> UploadPreviewAsync(
        Guid documentationPublicId,
        RenderedPortal portal,
        TimeSpan expiresIn,
        CancellationToken ct = default)
    {
        // Every page is uploaded regardless of its Unchanged flag. Markdown shadows, SEO files and
        // the build manifest are not written for previews.
        var containerClient = _blobServiceClient.GetBlobContainerClient(PreviewContainerName);
        // Creating the container with PublicAccessType.None keeps preview blobs from being read
        // anonymously.
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.None, cancellationToken: ct);

        // No version prefix. A new preview overwrites files at the same paths, and files from an
        // earlier preview stay until DeletePreviewAsync runs.
        var previewBasePath = $"{documentationPublicId}";
        var uploadTasks = new List<Func<Task<long>>>();

        // HTML pages
        foreach (var page in portal.Pages)
        {
            uploadTasks.Add(() => UploadPageAsync(containerClient, previewBasePath, page, ct));
        }

        // Navigation tree
        uploadTasks.Add(() => UploadTextAsync(containerClient, $"{previewBasePath}/navigation.json", portal.NavigationJson, "application/json; charset=utf-8", ct, DefaultCacheControl));

        // Theme CSS
        if (!string.IsNullOrEmpty(portal.ThemeCss))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{previewBasePath}/assets/theme.css", portal.ThemeCss, "text/css; charset=utf-8", ct, DefaultCacheControl));
        }

        // Search index
        if (!string.IsNullOrEmpty(portal.SearchIndexJson))
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{previewBasePath}/search-index.json", portal.SearchIndexJson, "application/json; charset=utf-8", ct, DefaultCacheControl));
        }

        // Embedded feedback widget JS — uploaded so rendered pages can reference it.
        var previewFeedbackJs = LoadEmbeddedJsResource("feedback-widget.js");
        if (previewFeedbackJs != null)
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{previewBasePath}/assets/feedback-widget.js", previewFeedbackJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl));
        }

        // Embedded docs analytics JS.
        var previewAnalyticsJs = LoadEmbeddedJsResource("docs-analytics.js");
        if (previewAnalyticsJs != null)
        {
            uploadTasks.Add(() => UploadTextAsync(containerClient, $"{previewBasePath}/assets/docs-analytics.js", previewAnalyticsJs, "application/javascript; charset=utf-8", ct, DefaultCacheControl));
        }

        foreach (var asset in portal.AssetFiles ?? Array.Empty<RenderedAssetFile>())
        {
            // No cache value is passed, so assets here get the 60-second default, _astro/ files
            // included.
            uploadTasks.Add(() => UploadBinaryAsync(
                containerClient,
                $"{previewBasePath}/{asset.RelativePath}",
                asset.Content,
                asset.ContentType,
                ct));
        }

        // The byte counts are discarded; the preview result carries only the entry URL and the
        // expiry time.
        await UploadAllThrottledAsync(uploadTasks, ct);

        // Determine entry URL from first page slug
        var firstPageSlug = portal.Pages.FirstOrDefault()?.Slug ?? "index";
        // Relative to the preview base. For example, a first slug of intro gives intro/index.html,
        // and an empty page list gives index/index.html.
        var entryUrl = $"{firstPageSlug}/index.html";

        // Computed in UTC after the uploads finish. The blobs themselves carry no expiry, and
        // DeletePreviewAsync is what removes them.
        var expiresAt = DateTime.UtcNow.Add(expiresIn);

        _logger.LogInformation(
            "Uploaded preview for documentation {DocumentationId}: {PageCount} pages, expires at {ExpiresAt}",
            documentationPublicId, portal.TotalPageCount, expiresAt);

        return new PortalPreviewUploadResult(entryUrl, expiresAt);
    }

    // ── File deletion ─────────────────────────────────────

    /// <inheritdoc />
    public async Task DeletePreviewAsync(Guid documentationPublicId, CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(PreviewContainerName);

        // Container may not exist (no previews ever created), so silently succeed.
        if (!await containerClient.ExistsAsync(ct))
        {
            return;
        }

        // No trailing slash, so the prefix matches every blob name that begins with the id text.
        var prefix = $"{documentationPublicId}";

        await DeleteByPrefixAsync(containerClient, prefix, ct);

        _logger.LogDebug(
            "Deleted preview files for documentation {DocumentationId}",
            documentationPublicId);
    }

    // ── Preview blob download ─────────────────────────────

    /// <summary>
    /// Downloads a preview blob by its path under the documentation.
    /// Returns null if the blob does not exist.
    /// </summary>
    public async Task<PreviewBlobDownload?> DownloadPreviewBlobAsync(
        Guid documentationPublicId,
        string blobPath,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(PreviewContainerName);
        // blobPath is appended after the id and a slash. For example, intro/index.html reads
        // {docId}/intro/index.html.
        var blobClient = containerClient.GetBlobClient($"{documentationPublicId}/{blobPath}");

        try
        {
            // Streaming download: the content stream is handed to the caller, who is responsible
            // for disposing it. Only a 404 is caught; other storage errors propagate.
            var download = await blobClient.DownloadStreamingAsync(cancellationToken: ct);
            var details = download.Value.Details;
            // Blobs stored without a content type are served as application/octet-stream.
            var contentType = string.IsNullOrEmpty(details.ContentType)
                ? "application/octet-stream"
                : details.ContentType;

            return new PreviewBlobDownload(
                download.Value.Content,
                contentType);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // Blob not found — return null.
            return null;
        }
    }

    /// <summary>
    /// Same lookup as the preview download, but against the published container. A missing blob
    /// yields null, and other storage errors propagate.
    /// </summary>
    public async Task<PortalBlobDownload?> DownloadPublishedBlobAsync(
        Guid documentationPublicId,
        string blobPath,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobClient = containerClient.GetBlobClient($"{documentationPublicId}/{blobPath}");

        try
        {
            var download = await blobClient.DownloadStreamingAsync(cancellationToken: ct);
            var details = download.Value.Details;
            var contentType = string.IsNullOrEmpty(details.ContentType)
                ? "application/octet-stream"
                : details.ContentType;

            return new PortalBlobDownload(
                Content: download.Value.Content,
                ContentType: contentType);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    /// <summary>
    /// Conditional fetch with ETag. When <paramref name="ifNoneMatch"/> is provided and parses
    /// to a valid ETag, the request is sent with <c>If-None-Match</c> and any unchanged blob
    /// returns a <see cref="PortalBlobResult.NotModified"/>.
    /// </summary>
    public async Task<PortalBlobResult?> FetchPublishedBlobAsync(
        Guid documentationPublicId,
        string blobPath,
        string? ifNoneMatch,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobClient = containerClient.GetBlobClient($"{documentationPublicId}/{blobPath}");

        // With no usable If-None-Match value, the options carry no conditions and the call is a
        // plain download.
        var downloadOptions = new BlobDownloadOptions();
        // Only a single non-wildcard ETag sets the condition; a blank, *, or comma-separated
        // header leaves the request unconditional.
        if (TryParseSingleETag(ifNoneMatch, out var parsedEtag))
        {
            downloadOptions.Conditions = new BlobRequestConditions { IfNoneMatch = parsedEtag };
        }

        try
        {
            var download = await blobClient.DownloadStreamingAsync(downloadOptions, ct);
            var details = download.Value.Details;

            // Handle a 304 returned as a value rather than thrown.
            if (download.GetRawResponse().Status == 304)
            {
                // Returns the ETag the caller sent, as parsed, because the blob is unchanged and
                // no body is returned.
                return new PortalBlobResult.NotModified(parsedEtag.ToString());
            }

            var contentType = string.IsNullOrEmpty(details.ContentType)
                ? "application/octet-stream"
                : details.ContentType;

            // The ETag comes from the blob's current properties, so the caller can send it back on
            // the next request.
            return new PortalBlobResult.Content(
                Body: download.Value.Content,
                ContentType: contentType,
                ETag: details.ETag.ToString());
        }
        catch (RequestFailedException ex) when (ex.Status == 304)
        {
            return new PortalBlobResult.NotModified(parsedEtag.ToString());
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // A missing blob becomes a NotFound result rather than null; other status codes
            // propagate as exceptions.
            return new PortalBlobResult.NotFound();
        }
    }

    public async Task<bool> PublishedBlobExistsAsync(
        Guid documentationPublicId,
        string blobPath,
        CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobClient = containerClient.GetBlobClient($"{documentationPublicId}/{blobPath}");
        // Uses the same {docId}/{blobPath} mapping as the download methods and makes a single
        // existence request.
        return await blobClient.ExistsAsync(ct);
    }

    /// <summary>
    /// Tolerant ETag parser. Returns true for a single ETag value like <c>"abcdef"</c> or
    /// <c>W/"abcdef"</c>. Wildcard and comma-separated lists are rejected
    /// (caller falls back to plain GET).
    /// </summary>
    private static bool TryParseSingleETag(string? headerValue, out Azure.ETag etag)
    {
        // The default value keeps the out parameter assigned on every false return.
        etag = default;
        if (string.IsNullOrWhiteSpace(headerValue))
            return false;

        var trimmed = headerValue.Trim();
        // For example, a bare * is rejected, and so is the list "a", "b" because it contains a
        // comma.
        if (trimmed == "*" || trimmed.Contains(','))
            return false;

        // The trimmed text is kept as given, including its quotes and any W/ prefix.
        etag = new Azure.ETag(trimmed);
        return true;
    }

    /// <summary>
    /// Picks a CacheControl value for an asset blob, keyed off the relative path.
    /// Immutable content-hashed assets under <c>_astro/</c> get one year; everything
    /// else gets the short revalidation cache so publishes propagate within a minute.
    /// </summary>
    internal static string AssetCacheControl(string relativePath)
    {
        // Ordinal, case-sensitive match at the start of the path: _astro/app.abc.js gets the
        // immutable header, while assets/_astro/app.js or _ASTRO/x.js get the 60-second one.
        return relativePath.StartsWith("_astro/", StringComparison.Ordinal)
            ? ImmutableCacheControl
            : DefaultCacheControl;
    }

    /// <summary>
    /// Shared by every text upload. It encodes as UTF-8 without a byte-order mark, overwrites any
    /// existing blob, and returns the encoded byte count that feeds the size totals.
    /// </summary>
    private static async Task<long> UploadTextAsync(
        BlobContainerClient containerClient,
        string blobPath,
        string content,
        string contentType,
        CancellationToken ct,
        string cacheControl = DefaultCacheControl)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        var blobClient = containerClient.GetBlobClient(blobPath);

        using var stream = new MemoryStream(bytes);
        await blobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = contentType,
                CacheControl = cacheControl,
            },
        }, ct);

        return bytes.Length;
    }

    /// <summary>
    /// Writes the byte array unchanged and returns its length. The cache header is 60 seconds
    /// unless the caller passes another value.
    /// </summary>
    private static async Task<long> UploadBinaryAsync(
        BlobContainerClient containerClient,
        string blobPath,
        byte[] content,
        string contentType,
        CancellationToken ct,
        string cacheControl = DefaultCacheControl)
    {
        var blobClient = containerClient.GetBlobClient(blobPath);
        using var stream = new MemoryStream(content);
        await blobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = contentType,
                CacheControl = cacheControl,
            },
        }, ct);

        return content.Length;
    }

    /// <summary>
    /// Reads {docId}/build-manifest.json with the same compact camelCase options used to write it.
    /// A missing blob yields null; other failures, including malformed JSON, throw.
    /// </summary>
    public async Task<BuildManifest?> GetBuildManifestAsync(Guid documentationPublicId, CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobPath = $"{documentationPublicId}/build-manifest.json";
        var blobClient = containerClient.GetBlobClient(blobPath);

        try
        {
            var download = await blobClient.DownloadContentAsync(ct);
            // BinaryData.ToString decodes the stored bytes as UTF-8 before deserialization.
            var json = download.Value.Content.ToString();
            return System.Text.Json.JsonSerializer.Deserialize<BuildManifest>(json, ManifestJsonOptions);
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    /// <summary>
    /// Version-scoped counterpart that reads {docId}/{versionPrefix}/build-manifest.json. A version
    /// published without a manifest also yields null.
    /// </summary>
    public async Task<BuildManifest?> GetBuildManifestAsync(Guid documentationPublicId, string versionPrefix, CancellationToken ct = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobPath = $"{documentationPublicId}/{versionPrefix}/build-manifest.json";
        var blobClient = containerClient.GetBlobClient(blobPath);

        try
        {
            var download = await blobClient.DownloadContentAsync(ct);
            var json = download.Value.Content.ToString();
            return System.Text.Json.JsonSerializer.Deserialize<BuildManifest>(json, ManifestJsonOptions);
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    /// <summary>
    /// Uploads the default build manifest to {docPublicId}/build-manifest.json.
    /// </summary>
    public async Task UploadBuildManifestAsync(Guid documentationPublicId, BuildManifest manifest, CancellationToken ct = default)
    {
        // Overwrites any existing manifest. UploadPortalAsync calls this only after all of its
        // page and asset uploads have succeeded.
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobPath = $"{documentationPublicId}/build-manifest.json";
        var json = System.Text.Json.JsonSerializer.Serialize(manifest, ManifestJsonOptions);

        await UploadTextAsync(containerClient, blobPath, json, "application/json; charset=utf-8", ct, DefaultCacheControl);

        _logger.LogInformation(
            "Uploaded build manifest for documentation {DocumentationId}: {PageCount} page hashes",
            documentationPublicId, manifest.PageHashes.Count);
    }

    /// <summary>
    /// Uploads a build manifest to the version-prefixed path: {docPublicId}/{versionPrefix}/build-manifest.json.
    /// </summary>
    public async Task UploadBuildManifestAsync(Guid documentationPublicId, string versionPrefix, BuildManifest manifest, CancellationToken ct = default)
    {
        // Uses the same serializer options as the unversioned overload, so the matching
        // GetBuildManifestAsync overload reads back exactly what this writes.
        var containerClient = _blobServiceClient.GetBlobContainerClient(ContainerName);
        var blobPath = $"{documentationPublicId}/{versionPrefix}/build-manifest.json";
        var json = System.Text.Json.JsonSerializer.Serialize(manifest, ManifestJsonOptions);

        await UploadTextAsync(containerClient, blobPath, json, "application/json; charset=utf-8", ct, DefaultCacheControl);

        _logger.LogInformation(
            "Uploaded build manifest for documentation {DocumentationId}/{VersionPrefix}: {PageCount} page hashes",
            documentationPublicId, versionPrefix, manifest.PageHashes.Count);
    }
}
