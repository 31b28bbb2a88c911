using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Renders one documentation version into pages and assets for upload.
/// </summary>
public interface IPortalRenderer
{
    Task<RenderedPortal> RenderPortalAsync(long docVersionId, CancellationToken ct = default);

    /// <summary>
    /// A null previousManifest means nothing is reused and every page is rendered.
    /// </summary>
    Task<RenderedPortal> RenderPortalAsync(long docVersionId, BuildManifest? previousManifest, CancellationToken ct = default);

    /// <summary>
    /// Renders the portal, reusing content for any page/API-reference whose content hash matches the corresponding
    /// entry in <paramref name="previousManifest"/>. Renders dominated by re-uploading unchanged content shrink dramatically.
    /// </summary>
    Task<RenderedPortal> RenderPortalAsync(long docVersionId, int versionNumber, BuildManifest? previousManifest, CancellationToken ct = default);
    /// <summary>
    /// basePath sets the path prefix under which the rendered links resolve.
    /// </summary>
    Task<RenderedPortal> RenderPortalAsync(long docVersionId, string basePath, CancellationToken ct = default);

    /// <summary>
    /// Renders the portal pages into a version-agnostic <em>clean root</em> (base path <c>/</c>), e.g. <c>/docs/getting-started</c>
    /// instead of <c>/v1/docs/getting-started</c>. The SEO-canonical pages are rendered here (with canonical URLs pointing at
    /// the clean root); the version switcher is driven by <c>versions.json</c> + the client-side script, not by baking the
    /// sibling versions into each page. Used for marker-version publishes where the CDN serves the clean root from a rewrite
    /// (see <c>ROUTING_AND_PATHS.md</c>).
    /// </summary>
    Task<RenderedPortal> RenderPortalCleanRootAsync(long docVersionId, int versionNumber, CancellationToken ct = default);
}
