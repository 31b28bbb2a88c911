/*
 * Two MCP tools read the latest published version of a documentation portal within the session's
 * project and organization, and return JSON strings. Both tools start the same way. They get the
 * session, require a project context, find the organization id, parse the documentation Guid, and
 * then call ResolvePublishedVersionAsync. The search tool deserializes that version's stored index
 * into PortalSearchEntry objects and scans them with FirstMatch. The page tool finds a page by its
 * slug and then loads the full page detail. Both tools use the shared JsonOptions for their
 * output, and both return an error object instead of throwing when there is no published version.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPages;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Application.Queries.GetSearchIndex;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

[McpServerToolType]
public class PortalDocsTools
{
    /// <summary>
    /// Scans every index entry in stored order with no ranking and keeps the first `take` hits.
    /// Each snippet is the whole matching title or content string, not a cut-out excerpt.
    /// </summary>
    [McpServerTool(Name = "search_portal_docs"), Description("Full-text search across a PUBLISHED documentation portal. Searches page titles, headings, and body text of the latest published version and returns matching pages (slug, title, section, snippet). Chain get_portal_page with a returned slug to read the full page. Keyword search only (no semantics). Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> SearchPortalDocs(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("The search query (case-insensitive keyword match)")] string query,
        [Description("Maximum number of results to return (default 10, max 50)")] int limit = 10,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // The organization set on the session wins, and the current user's required organization
        // is used only when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The null-forgiving operator assumes that the RequireProjectContext call above leaves a
        // project public id on the session.
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));

        // The version is resolved before the index query because the index is stored per version,
        // and published.Id chooses which index to read.
        var published = await ResolvePublishedVersionAsync(mediator, projectId, docGuid, orgId, cancellationToken);
        if (published is null) return NoPublishedVersion(documentationId);

        var response = await mediator.Send(new GetSearchIndexQuery(projectId, docGuid, published.Id, orgId), cancellationToken);
        var entries = DeserializeIndex(response.SearchIndex);
        // Keeps the result count between 1 and 50. For example, a limit of 0 becomes 1 and a limit
        // of 200 becomes 50.
        var take = Math.Clamp(limit, 1, 50);
        // A null or whitespace-only query trims to empty, and the ternary below then returns no
        // results without scanning the index.
        var q = query?.Trim() ?? string.Empty;
        var results = q.Length == 0
            ? new List<object>()
            : entries
                .Select(e => new { entry = e, snippet = FirstMatch(e, q) })
                .Where(x => x.snippet is not null)
                .Take(take)
                .Select(x => (object)new { slug = x.entry.Slug, title = x.entry.Title, section = x.entry.PageType, headingSection = x.entry.SectionTitle, snippet = x.snippet })
                .ToList();

        // The count field equals results.Count, and the response echoes the trimmed query rather
        // than the raw input.
        return JsonSerializer.Serialize(new { documentationId, version = published.VersionNumber, query = q, count = results.Count, results }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_portal_page"), Description("Retrieve a single PUBLISHED documentation page by slug, with its full Markdown content. Only pages from the latest published version are accessible. Use search_portal_docs to discover slugs. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetPortalPage(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("The slug of the page to retrieve")] string pageSlug,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));

        var published = await ResolvePublishedVersionAsync(mediator, projectId, docGuid, orgId, cancellationToken);
        if (published is null) return NoPublishedVersion(documentationId);

        // Resolve the page Id by slug, then load detail.
        var pages = await mediator.Send(new GetDocPagesQuery(projectId, docGuid, published.Id, orgId), cancellationToken);
        // Slugs are compared ordinal and case-insensitive, so "Intro" finds "intro". If two pages
        // match, the first one in the list is used.
        var summary = pages.Pages.FirstOrDefault(p => string.Equals(p.Slug, pageSlug, StringComparison.OrdinalIgnoreCase));
        if (summary is null)
        {
            return JsonSerializer.Serialize(new { error = "not_found", message = $"No published page with slug '{pageSlug}' in this documentation.", documentationId, version = published.VersionNumber }, McpToolHelper.JsonOptions);
        }

        // The detail query needs the page Id, not the slug, which is why the page list is loaded
        // first.
        var page = await mediator.Send(new GetDocPageDetailQuery(projectId, docGuid, published.Id, summary.Id, orgId), cancellationToken);
        return JsonSerializer.Serialize(new
        {
            documentationId,
            version = published.VersionNumber,
            page = new { slug = page.Slug, title = page.Title, section = page.PageType, content = page.Content, updatedAt = page.ModifiedAt }
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Carries only the two values the tools need from the chosen version: its Id for the follow-up
    /// queries and its number for the responses.
    /// </summary>
    private sealed record PublishedVersionRef(Guid Id, int VersionNumber);

    /// <summary>
    /// Loads every documentation in the project and picks the one with the given Guid. It then
    /// picks the Published version with the latest PublishedAt. The result is null when the
    /// documentation is missing or has no published version.
    /// </summary>
    private static async Task<PublishedVersionRef?> ResolvePublishedVersionAsync(IMediator mediator, Guid projectId, Guid docGuid, long orgId, CancellationToken ct)
    {
        var result = await mediator.Send(new GetDocumentationsQuery(projectId, orgId), ct);
        var doc = result.Documentations.FirstOrDefault(d => d.Id == docGuid);
        var latest = doc?.Versions
            .Where(v => v.Status == Modules.Documentation.Domain.Enums.DocVersionStatus.Published)
            .OrderByDescending(v => v.PublishedAt)
            .FirstOrDefault();
        return latest is null ? null : new PublishedVersionRef(latest.Id, latest.VersionNumber);
    }

    /// <summary>
    /// Gives the same error shape to both tools, so an agent can check for the error code
    /// "no_published_version".
    /// </summary>
    private static string NoPublishedVersion(string documentationId) =>
        JsonSerializer.Serialize(new { error = "no_published_version", message = "This documentation has no published version yet. Publish a version to make it agent-accessible.", documentationId }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Turns the stored index JSON into search entries and returns an empty list for null, blank or
    /// malformed JSON, so a search then finds nothing instead of failing.
    /// </summary>
    private static List<PortalSearchEntry> DeserializeIndex(string? indexJson)
    {
        if (string.IsNullOrWhiteSpace(indexJson)) return new();
        // The version's index is the document that SearchIndexBuilder stores at publish: { items: [...] }.
        try
        {
            // Maps each stored item to exactly one content chunk. Content is used first, then
            // Description, then an empty string. A missing Type becomes "custom", and FolderPath
            // fills SectionTitle.
            return JsonSerializer.Deserialize<StoredIndex>(indexJson, McpToolHelper.JsonOptions)?.Items
                .Select(i => new PortalSearchEntry { Slug = i.Slug ?? "", Title = i.Title ?? "", PageType = i.Type ?? "custom", SectionTitle = i.FolderPath, ContentChunks = [i.Content ?? i.Description ?? ""] })
                .ToList() ?? new();
        }
        catch (JsonException) { return new(); }
    }

    private sealed record StoredIndex(List<StoredIndexItem> Items);

    /// <summary>
    /// Every field is nullable because the stored index may omit any of them. The mapping above
    /// supplies the defaults.
    /// </summary>
    private sealed record StoredIndexItem(string? Type, string? Title, string? Slug, string? Content, string? Description, string? FolderPath);

    // Lightweight deserialization DTO for a search-index entry.
    private sealed class PortalSearchEntry
    {
        public string Slug { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string PageType { get; set; } = "custom";
        public string? SectionSlug { get; set; }
        public string? SectionTitle { get; set; }
        public List<string> Headings { get; set; } = new();
        public List<string> ContentChunks { get; set; } = new();
    }

    /// <summary>
    /// Checks in a fixed order of title, then headings, then content chunks, each case-insensitive,
    /// and returns the first string that contains the query. It returns null when nothing matches,
    /// which makes the search drop the entry.
    /// </summary>
    private static string? FirstMatch(PortalSearchEntry e, string query)
    {
        if (e.Title.Contains(query, StringComparison.OrdinalIgnoreCase)) return e.Title;
        var heading = e.Headings.FirstOrDefault(h => h.Contains(query, StringComparison.OrdinalIgnoreCase));
        if (heading is not null) return heading;
        return e.ContentChunks.FirstOrDefault(c => c.Contains(query, StringComparison.OrdinalIgnoreCase));
    }
}
