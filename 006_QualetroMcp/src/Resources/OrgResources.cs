using System.ComponentModel;
using System.Text.Json;
using MediatR;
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
        // Only organization context is required here, not a project.
        session.RequireOrgContext();

        // Rules are read for the session's organization, or else the current user's. The {orgId}
        // route value appears only in the returned Uri.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var result = await mediator.Send(
            new GetOrgStyleGuideRulesQuery(organizationId), cancellationToken);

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
