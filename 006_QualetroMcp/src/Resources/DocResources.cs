/*
 * Serves an MCP resource that returns every page of one documentation, with full Markdown content,
 * from its latest published version as one JSON document. The handler resolves the session and
 * organization, finds the documentation in the project's list, picks a published version, lists
 * its pages and then fetches each page's detail. A missing documentation or published version
 * produces a JSON body with an error field instead of an exception.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPages;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Resources;

[McpServerResourceType]
public class DocResources
{
    [McpServerResource(UriTemplate = "qualetro://docs/{docId}/pages", Name = "Documentation Pages", MimeType = "application/json")]
    [Description("All documentation pages with Markdown content from the latest published version")]
    public static async Task<ResourceContents> GetDocPages(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        string docId, CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // The session's organization is used when set; otherwise the current user's organization
        // is required.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var docGuid = McpToolHelper.ParseGuid(docId, "docId");
        var docsResult = await mediator.Send(
            new GetDocumentationsQuery(session.ProjectPublicId!.Value, orgId), cancellationToken);

        // All documentations for the project are fetched and matched in memory by id, so only ids
        // present in that returned list are found.
        var doc = docsResult.Documentations.FirstOrDefault(d => d.Id == docGuid);
        if (doc is null)
        {
            return new TextResourceContents
            {
                Uri = $"qualetro://docs/{docId}/pages",
                MimeType = "application/json",
                Text = JsonSerializer.Serialize(new { error = "Documentation not found." }, McpToolHelper.JsonOptions)
            }.WithCacheMeta();
        }

        // Status is matched by its string name, case-insensitively, and the newest PublishedAt
        // wins: versions published at 10:00 and 12:00 yield the 12:00 one.
        var publishedVersion = doc.Versions
            .Where(v => v.Status.ToString().Equals("Published", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.PublishedAt)
            .FirstOrDefault();

        if (publishedVersion is null)
        {
            return new TextResourceContents
            {
                Uri = $"qualetro://docs/{docId}/pages",
                MimeType = "application/json",
                Text = JsonSerializer.Serialize(new { error = "No published version found." }, McpToolHelper.JsonOptions)
            }.WithCacheMeta();
        }

        // ProjectPublicId is dereferenced with ! and .Value here and below, so a null value would
        // throw.
        var pagesResult = await mediator.Send(
            new GetDocPagesQuery(session.ProjectPublicId!.Value, docGuid, publishedVersion.Id, orgId), cancellationToken);

        var pages = new List<object>();
        foreach (var page in pagesResult.Pages)
        {
            // Detail queries run one after another, so a version with N pages costs N+1 mediator
            // calls, and the output keeps the order of pagesResult.Pages.
            var detail = await mediator.Send(
                new GetDocPageDetailQuery(session.ProjectPublicId!.Value, docGuid, publishedVersion.Id, page.Id, orgId), cancellationToken);
            pages.Add(new { id = detail.Id, title = detail.Title, slug = detail.Slug, pageType = detail.PageType, content = detail.Content, createdAt = detail.CreatedAt, modifiedAt = detail.ModifiedAt });
        }

        // docId is echoed as the raw route string, not the parsed Guid, alongside the chosen
        // version's id and number.
        return new TextResourceContents()
        {
            Uri = $"qualetro://docs/{docId}/pages",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(new { docId, versionId = publishedVersion.Id, versionNumber = publishedVersion.VersionNumber, pages }, McpToolHelper.JsonOptions)
        }.WithCacheMeta();
    }
}
