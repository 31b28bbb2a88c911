namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// A single rendered static HTML page.
/// </summary>
public record RenderedPage(
    string Slug,
    string HtmlContent,
    string Title,
    string PageType,
    string? MarkdownContent = null,
    /// <summary>
    /// True when the page content is identical to a previous build (hash match).
    /// Unchanged pages skip HTML rendering but still participate in navigation,
    /// sitemaps, and search indexes. No blob is uploaded for these pages.
    /// </summary>
    bool Unchanged = false,
    /// <summary>
    /// The datetime stamp from the markdown frontmatter. Passed through to the preview API
    /// so the preview JS injection can display it on hover.
    /// </summary>
    DateTime? ModifiedAt = null);
