/*
 * Serves an MCP resource with an organization's style guide rules and their count as JSON, but
 * only when the requested organization matches the session's organization public id. Unlike the
 * documentation resource, a mismatch throws an McpException instead of returning an error body.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideRules;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Resources;

[McpServerResourceType]
public class OrgResources
{
    [McpServerResource(UriTemplate = "qualetro://orgs/{orgId}/style-guide", Name = "Organization Style Guide", MimeType = "application/json")]
    [Description("Organization style guide rules and their effective severity levels")]
    public static async Task<ResourceContents> GetStyleGuide(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        string orgId, CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        // Rules are read for the session's organization, or else the current user's. The {orgId}
        // route value must be that organization's public id.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // A mismatch stops the request with an McpException before any query is sent.
        if (McpToolHelper.ParseGuid(orgId, nameof(orgId)) != session.OrganizationPublicId)
            throw new McpException($"Style guide for organization '{orgId}' is not available in this session.");

        // The query receives the resolved organization id, not the route value, which serves only
        // the check above and the response URI.
        var result = await mediator.Send(
            new GetOrgStyleGuideRulesQuery(organizationId), cancellationToken);

        // totalRules is result.Count, so an empty rule set gives an empty rules collection and
        // totalRules 0.
        return new TextResourceContents
        {
            Uri = $"qualetro://orgs/{orgId}/style-guide",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(new
            {
                rules = result,
                totalRules = result.Count
            }, McpToolHelper.JsonOptions)
        }.WithCacheMeta();
    }
}
