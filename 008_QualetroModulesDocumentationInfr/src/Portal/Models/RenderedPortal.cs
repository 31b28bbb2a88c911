namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// The complete set of rendered artifacts ready to be written to blob storage.
/// Produced by MarkdownRenderer in Phase 1; consumed by the blob upload step in Phase 2.
/// </summary>
/// <param name="Pages">All static HTML pages that were rendered, including unchanged pages.</param>
/// <param name="NavigationJson">Serialized navigation tree (sidebar data).</param>
/// <param name="TotalPageCount">Total number of pages in the portal (rendered + unchanged + skipped).</param>
/// <param name="ThemeCss">The <c>theme.css</c> bundle content from the project VFS.</param>
/// <param name="SearchIndexJson">Serialized search index (<c>search-index.json</c> content).</param>
/// <param name="SitemapXml">The <c>sitemap.xml</c> content for this version.</param>
/// <param name="RobotsTxt">The <c>robots.txt</c> content.</param>
/// <param name="LlmsTxt">The <c>llms.txt</c> content, or null if <c>llm.txt</c> is absent from the portal.</param>
/// <param name="LlmsFullTxt">The <c>llms-full.txt</c> content, or null if absent.</param>
/// <param name="NewManifest">
/// The updated build manifest for this version (base-hash index). Persisted by the renderer except
/// when circuit breakers fire.
/// </param>
/// <param name="SkippedPageCount">
/// Number of source pages that could not be rendered due to a per-page error and were excluded from
/// <see cref="Pages"/>. Zero on a clean build.
/// </param>
/// <param name="AssetFiles">
/// Binary assets (images, PDFs, favicons, stylesheets) extracted from the VFS for blob upload.
/// Empty or null on a build where no asset files are present in the source folder.
/// </param>
public partial record RenderedPortal(
    List<RenderedPage> Pages,
    string NavigationJson,
    int TotalPageCount,
    string ThemeCss,
    string SearchIndexJson,
    string SitemapXml,
    string RobotsTxt,
    string? LlmsTxt = null,
    string? LlmsFullTxt = null,
    BuildManifest? NewManifest = null,
    int SkippedPageCount = 0,
    IReadOnlyList<RenderedAssetFile>? AssetFiles = null);
