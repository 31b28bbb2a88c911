using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Shared.Security;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Search;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Astro;

/// <summary>
/// Renderer (<c>portal-renderer</c>) for the documentation portal.
///
/// A container is a build ARTIFACT, not a service: the .NET backend projects the portal into
/// a versioned content contract (<see cref="IPortalContentProjector"/>), then the checked-in
/// Astro renderer (<c>Documentation:AstroRenderer:AppPath</c>) runs <c>node build.mjs</c>
/// against it via <see cref="IAstroBuildRunner"/>.
///
/// The Astro app ships reader/search chrome and pages as static output; the .NET host remains the
/// BFF for registered Monaco, diagrams, feedback and search APIs.
/// </summary>
public partial class AstroPortalRenderer : IPortalRenderer
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IPortalContentProjector _contentProjector;
    private readonly IAstroBuildRunner _buildRunner;
    private readonly IContentHasher _contentHasher;
    private readonly ISearchIndexGenerator _searchIndexGenerator;
    private readonly AstroRendererOptions _options;
    private readonly ILogger<AstroPortalRenderer> _logger;

    private static readonly JsonSerializerOptions ContentJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public AstroPortalRenderer(
        DocumentationDbContext dbContext,
        IPortalContentProjector contentProjector,
        IAstroBuildRunner buildRunner,
        IContentHasher contentHasher,
        ISearchIndexGenerator searchIndexGenerator,
        IOptions<AstroRendererOptions> options,
        ILogger<AstroPortalRenderer> logger)
    {
        _dbContext = dbContext;
        _contentProjector = contentProjector;
        _buildRunner = buildRunner;
        _contentHasher = contentHasher;
        _searchIndexGenerator = searchIndexGenerator;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>Renders the portal for a version without affected-page tracking.</summary>
    public Task<RenderedPortal> RenderPortalAsync(long docVersionId, CancellationToken ct = default)
        => RenderPortalInternalAsync(docVersionId, 0, null, null, ct);

    /// <summary>
    /// Renders the portal for a version. When <paramref name="previousManifest"/> is provided,
    /// unchanged pages are skipped via per-page content hashing.
    /// </summary>
    public Task<RenderedPortal> RenderPortalAsync(long docVersionId, BuildManifest? previousManifest, CancellationToken ct = default)
        => RenderPortalInternalAsync(docVersionId, 0, previousManifest, null, ct);

    /// <summary>
    /// Renders the portal for a specific version at its versioned base path (<c>/v{N}</c>),
    /// for the immutable snapshot pipeline.
    /// </summary>
    public Task<RenderedPortal> RenderPortalAsync(long docVersionId, int versionNumber, BuildManifest? previousManifest, CancellationToken ct = default)
        => RenderPortalInternalAsync(docVersionId, versionNumber, previousManifest, null, ct);

    /// <summary>
    /// Renders the portal with an explicit base path.
    /// </summary>
    public Task<RenderedPortal> RenderPortalAsync(long docVersionId, string basePath, CancellationToken ct = default)
        => RenderPortalInternalAsync(docVersionId, 0, null, basePath, ct);

    /// <summary>
    /// Renders a version with clean-root navigation assets (the "Use this documentation"
    /// standalone download).
    /// </summary>
    public Task<RenderedPortal> RenderPortalCleanRootAsync(long docVersionId, int versionNumber, CancellationToken ct = default)
    {
        // basePath = string.Empty selects the astro app's clean-root mode
        // (VITE_RB_CLEAN_ROOT): every URL becomes root-relative ('/api/pages/x'),
        // locale switching is disabled, and the search worker resolves shared modules
        // against the page URL — the same standalone behavior the legacy cleanRootPaths
        // (A125-037) produced, now with SEO artifacts intact.
        return RenderPortalInternalAsync(docVersionId, versionNumber, null, string.Empty, ct);
    }

    private async Task<RenderedPortal> RenderPortalInternalAsync(
        long docVersionId,
        int versionNumber,
        BuildManifest? previousManifest,
        string? basePath,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_options.AppPath))
            throw new InvalidOperationException(
                $"Astro renderer is not configured ({AstroRendererOptions.SectionName}:AppPath is empty).");

        var version = await _dbContext.DocVersions
            .AsNoTracking()
            .Include(v => v.Pages.Where(p => !p.IsDeleted))
            .Include(v => v.SpecSnapshots.Where(s => !s.IsDeleted))
            .AsSplitQuery()
            .FirstOrDefaultAsync(v => v.Id == docVersionId, ct)
            ?? throw new InvalidOperationException($"DocVersion {docVersionId} not found.");

        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == version.DocumentationId, ct)
            ?? throw new InvalidOperationException($"Documentation {version.DocumentationId} not found.");

        // An explicit basePath always wins, even an empty one. Otherwise versionNumber 3 gives
        // "/v3" and versionNumber 0 gives the site root.
        var effectiveBasePath = basePath ?? (versionNumber > 0 ? $"/v{versionNumber}" : string.Empty);
        // Only a versioned render without an explicit base path counts as archived. The clean-root
        // download passes an empty basePath with a version number, so it is not archived.
        var isArchivedRender = versionNumber > 0 && basePath == null;

        // Archived snapshots are served under their own /v{N} path, so only a root render is
        // projected as the default version.
        var content = await _contentProjector.ProjectAsync(documentation, version, isDefaultVersion: !isArchivedRender, ct);

        // A fresh GUID folder per render keeps concurrent builds from sharing content.json or dist
        // output.
        var workDir = Path.Combine(Path.GetTempPath(), "qualetro-astro", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);

        try
        {
            var contentFile = Path.Combine(workDir, "content.json");
            var distDir = Path.Combine(workDir, "dist");

            // The Astro app reads this file through CONTENT_FILE, so it must be fully written
            // before the build starts. The camelCase names are the contract the app expects.
            await File.WriteAllTextAsync(contentFile, JsonSerializer.Serialize(content, ContentJsonOptions), ct);

            var extraEnv = new Dictionary<string, string>
            {
                ["CONTENT_FILE"] = contentFile,
                ["OUT_DIR"] = distDir,
                ["BASE_PATH"] = effectiveBasePath,
                ["RB_VERSION"] = versionNumber.ToString(),
                ["RB_ARCHIVED"] = isArchivedRender ? "1" : "0"
            };

            // Empty basePath selects the astro app's clean-root mode (root-relative URLs,
            // no locale switcher); archived renders keep version-absolute paths instead.

            await _buildRunner.RunBuildAsync(_options.AppPath, extraEnv, ct);

            return BuildRenderedPortal(documentation, content, distDir, previousManifest);
        }
        finally
        {
            // A failed cleanup is only logged, so it cannot replace the rendered result or hide a
            // build exception already in flight.
            try { Directory.Delete(workDir, recursive: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to clean Astro work dir {WorkDir}", workDir); }
        }
    }

    private RenderedPortal BuildRenderedPortal(
        global::Qualetro.Modules.Documentation.Domain.Entities.Documentation documentation,
        PortalContentReadDto content,
        string distDir,
        BuildManifest? previousManifest)
    {
        if (!Directory.Exists(distDir))
            throw new AstroBuildException($"Astro build produced no output directory ('{distDir}').");

        // ToDictionary throws if two projected pages share a slug that differs only by case.
        var pagesBySlug = content.Pages.ToDictionary(p => p.Slug, StringComparer.OrdinalIgnoreCase);

        // A page's own input world combines the renderer version with the GLOBAL content
        // hash: history/navigation/search/site settings are site-wide, so any content change
        // invalidates every page (conservative but always correct).
        var worldPrefix = $"astro-renderer:v{_options.RendererVersion}|";
        // The renderer version is part of the hash, so raising RendererVersion changes
        // globalInputHash and discards the previous manifest.
        var globalInputHash = ComputeSha256(worldPrefix + _contentHasher.ComputeGlobalHash(documentation));
        // The previous page hashes are trusted only when the global input is identical. Otherwise
        // every page is reported as changed.
        var useManifest = previousManifest is not null && previousManifest.GlobalHash == globalInputHash;

        var pageHashes = new Dictionary<string, string>();
        var skippedCount = 0;
        var pages = new List<RenderedPage>();
        var assets = new List<RenderedAssetFile>();

        string? sitemapXml = null;
        string? robotsTxt = null;
        string? llmsTxt = null;
        string? llmsFullTxt = null;

        // Pass 1: collect artifacts; index HTML pages by slug (last sample wins, matching
        // the old .NET renderer's "Duplicate page slug" last-wins behavior).
        var markdownBySlug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var htmlBySlug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var filePath in Directory.EnumerateFiles(distDir, "*", SearchOption.AllDirectories))
        {
            // Separators are normalized to '/' so the file-name switch and the "/index.*" suffix
            // checks also match on Windows.
            var relative = Path.GetRelativePath(distDir, filePath).Replace('\\', '/');

            // Dev-only module indices are app internals, not portal files.
            if (relative == "content-assets.mjs" || relative == "content-modules.mjs")
                continue;

            switch (relative)
            {
                case "sitemap.xml": sitemapXml = File.ReadAllText(filePath); continue;
                case "robots.txt": robotsTxt = File.ReadAllText(filePath); continue;
                case "llms.txt": llmsTxt = File.ReadAllText(filePath); continue;
                case "llms-full.txt": llmsFullTxt = File.ReadAllText(filePath); continue;
            }

            // Only nested index files become pages. A root-level "index.md" or "index.html" has no
            // leading '/', so it falls through and is stored as an asset.
            if (relative.EndsWith("/index.md", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the suffix to get the slug, for example "guides/setup/index.md" becomes
                // "guides/setup".
                markdownBySlug[relative[..^"/index.md".Length]] = File.ReadAllText(filePath);
                continue;
            }

            if (relative.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase))
            {
                htmlBySlug[relative[..^"/index.html".Length]] = File.ReadAllText(filePath);
                continue;
            }

            // Every file not claimed above is kept as a byte asset under its relative path.
            assets.Add(new RenderedAssetFile(relative, File.ReadAllBytes(filePath), GetContentType(relative)));
        }

        // Pass 2: assemble one RenderedPage per page. Titles/types/timestamps come from
        // the projected content; API reference pages take their title from the emitted
        // HTML, any other page falls back to its slug.
        foreach (var (slug, html) in htmlBySlug)
        {
            var markdown = markdownBySlug.TryGetValue(slug, out var md) ? md : null;
            // Each page hash covers only the emitted HTML plus the renderer version. The global
            // content hash is checked separately through useManifest.
            var pageHash = ComputeSha256(worldPrefix + html);
            pageHashes[slug] = pageHash;

            // This is true when the page's HTML hash equals the one from the previous build,
            // meaning the page is unchanged. Those pages are counted as skipped.
            var affected = useManifest && previousManifest!.PageHashes.TryGetValue(slug, out var prevHash) && prevHash == pageHash;
            if (affected) skippedCount++;

            // Projected pages keep their title, type and modified time. The markdown twin is null
            // when the build emitted no index.md for the slug.
            if (pagesBySlug.TryGetValue(slug, out var dto))
            {
                pages.Add(new RenderedPage(slug, html, dto.Title, dto.PageType, markdown, affected, dto.ModifiedAt));
                continue;
            }

            if (IsApiReferenceSlug(content, slug))
            {
                var title = ExtractPageTitle(html, content.Site.SiteTitle) ?? slug;
                pages.Add(new RenderedPage(slug, html, title, "apiReference", markdown, affected));
                continue;
            }

            _logger.LogWarning("Astro build emitted page '{Slug}' that is not part of the content projection", slug);
            // Unknown pages are still published, titled by their slug and without markdown, rather
            // than dropped.
            pages.Add(new RenderedPage(slug, html, slug, "custom", null, affected));
        }

        // Canonical reading order (sidebar traversal) wins; anything outside it keeps its
        // projection order and trails (custom pages, synthesized reference pages).
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // order.Count + 1 grows as entries are added, so appended ranks stay unique and
        // increasing.
        foreach (var link in content.ReadingOrder)
            if (!order.ContainsKey(link.Slug))
                order[link.Slug] = order.Count + 1;
        foreach (var p in content.Pages)
            if (!order.ContainsKey(p.Slug))
                order[p.Slug] = order.Count + 1;

        // Slugs without a rank sort last at int.MaxValue. An ordinal slug comparison then breaks
        // ties, so the output order is deterministic.
        pages = pages
            .OrderBy(p => order.TryGetValue(p.Slug, out var o) ? o : int.MaxValue)
            .ThenBy(p => p.Slug, StringComparer.Ordinal)
            .ToList();

        // An empty dist folder still passes the directory check, so a missing page set is rejected
        // here.
        if (pages.Count == 0)
            throw new AstroBuildException("Astro build produced no pages.");

        // All four SEO files are required. A bundle that omits any of them fails the render
        // instead of publishing a portal without them.
        if (sitemapXml is null || robotsTxt is null || llmsTxt is null || llmsFullTxt is null)
            throw new AstroBuildException(
                "Astro build did not emit the SEO artifacts (sitemap.xml/robots.txt/llms.txt/llms-full.txt). " +
                "The renderer bundle at Documentation:AstroRenderer:AppPath is older than E127-040 — update it.");

        // -- Navigation JSON: derived from the placed content (same tree the app computed).
        var navigationJson = JsonSerializer.Serialize(content.Navigation, ContentJsonOptions);

        // -- Search index: built .NET-side from the rendered pages and the navigation tree.
        string? searchIndexJson = content.Site.EnableSearch
            ? _searchIndexGenerator.GenerateSearchIndex(pages, ToNavigationModel(content.Navigation))
            : null;

        // -- Manifest.
        var defaultPageSlug = content.ReadingOrder.FirstOrDefault()?.Slug ?? "index";
        // Stores this build's page hashes and global hash, which the next render compares against
        // to find unchanged pages.
        var manifest = new BuildManifest(pageHashes, globalInputHash, DateTime.UtcNow, defaultPageSlug);

        _logger.LogInformation(
            "Astro render complete: {PageCount} pages ({SkippedCount} unchanged), {AssetCount} assets",
            pages.Count, skippedCount, assets.Count);

        return new RenderedPortal(
            Pages: pages,
            NavigationJson: navigationJson,
            TotalPageCount: pages.Count,
            ThemeCss: content.ThemeCss,
            SearchIndexJson: searchIndexJson,
            SitemapXml: sitemapXml,
            RobotsTxt: robotsTxt,
            LlmsTxt: llmsTxt,
            LlmsFullTxt: llmsFullTxt,
            NewManifest: manifest,
            SkippedPageCount: skippedCount,
            AssetFiles: assets);
    }

    internal static NavigationModel ToNavigationModel(PortalNavigationDto navigation) => new()
    {
        Sections = navigation.Sections.Select(s => new SectionModel
        {
            Title = s.Title,
            Slug = s.Slug,
            Icon = s.Icon,
            Type = s.Type,
            LandingSlug = s.LandingSlug,
            IsDefault = s.IsDefault,
            Items = s.Items.Select(ToNavigationItemModel).ToList()
        }).ToList(),
        Items = navigation.Items.Select(ToNavigationItemModel).ToList()
    };

    private static NavigationItemModel ToNavigationItemModel(PortalNavItemDto item) => new()
    {
        Title = item.Title,
        Slug = item.Slug,
        Type = item.Type,
        Icon = item.Icon,
        PageType = item.PageType,
        HttpMethod = item.HttpMethod,
        Anchor = item.Anchor,
        FolderPath = item.FolderPath,
        Children = item.Children.Select(ToNavigationItemModel).ToList()
    };

    /// <summary>
    /// True when the slug belongs to an exposed API reference: the reference slug itself or
    /// a slug nested under it, compared case-insensitively.
    /// </summary>
    internal static bool IsApiReferenceSlug(PortalContentReadDto content, string slug) =>
        content.ApiReferences.Any(r =>
            slug.Equals(r.Slug, StringComparison.OrdinalIgnoreCase) ||
            slug.StartsWith(r.Slug + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The match is lazy and Singleline, so it takes the first title element even when it spans
    /// several lines.
    /// </summary>
    [GeneratedRegex("<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex TitleTagRegex();

    /// <summary>
    /// Extracts the human page title from rendered HTML — mirrors the legacy renderer's
    /// title extraction, including the site-title suffix strip.
    /// </summary>
    internal static string? ExtractPageTitle(string html, string? siteTitle)
    {
        var match = TitleTagRegex().Match(html);
        if (!match.Success)
            return null;

        // Entities are decoded before the suffix comparison, so "&amp;" in the tag matches "&" in
        // the site title.
        var title = System.Net.WebUtility.HtmlDecode(match.Groups[1].Value);

        // For example, "Get users | My API" with site title "My API" becomes "Get users". With no
        // site title, the suffix " | API Documentation" is removed instead.
        var suffix = " | " + (siteTitle ?? "API Documentation");
        if (title.EndsWith(suffix, StringComparison.Ordinal))
            title = title[..^suffix.Length];

        title = title.Trim();
        // A title that is blank after trimming returns null, so the caller falls back to the slug.
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }

    private static string ComputeSha256(string input) => Hashing.Sha256HexLower(input);

    internal static string GetContentType(string path)
    {
        // The extension is lowercased, so ".PNG" maps like ".png". Unlisted extensions are served
        // as application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".js" or ".mjs" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".map" or ".json" => "application/json; charset=utf-8",
            ".html" => "text/html; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            ".woff" => "font/woff",
            ".txt" => "text/plain; charset=utf-8",
            ".xml" => "application/xml; charset=utf-8",
            _ => "application/octet-stream"
        };
    }
}
