namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Resolves %[slug] snippet placeholders in content markdown against project documentation pages.
/// </summary>
public interface ISnippetResolver
{
    /// <summary>
    /// Resolves all %[slug] references in the content by replacing them with the referenced documentation page content.
    /// </summary>
    /// <param name="content">The markdown content containing %[slug] placeholders.</param>
    /// <param name="docVersionId">The documentation version ID to resolve slugs against.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The content with all snippets resolved, or with warning HTML for unresolved slugs.</returns>
    Task<string> ResolveSnippetsAsync(string content, long docVersionId, CancellationToken ct = default);
}
