/*
 * Exposes two MCP tools: one summarizes the active project and one searches its specs and
 * endpoints. Both first resolve the caller's session and require a project context, then take the
 * user id from the current user. The organization comes from the session, or from the user if the
 * session has none. Each tool then sends MediatR queries and returns an anonymous shape serialized
 * with the shared JSON options.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecs;
using Qualetro.Modules.ApiDesign.Application.Queries.SearchProject;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Queries.GetProjectById;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// High-level navigation tools that give agents a quick overview of
/// the current project context (dashboard, search).
/// </summary>
[McpServerToolType]
public class NavigationTools
{
    [McpServerTool(Name = "get_dashboard"), Description(
        "Get dashboard statistics for the active project: spec count, environment count, and project info. " +
        "Requires project context (call set_context first).")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> GetDashboard(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // RequireProjectContext must run before the ProjectPublicId!.Value reads below, since
        // those dereference the session's project id without checking it.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // An organization stored on the session takes precedence, and the user's required
        // organization is used only when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var project = await mediator.Send(
            new GetProjectByIdQuery(session.ProjectPublicId!.Value, userId),
            cancellationToken);

        // Only one spec is requested because just TotalCount is read, which gives the overall
        // count rather than the page size.
        var specs = await mediator.Send(
            new GetApiSpecsQuery(orgId, session.ProjectPublicId!.Value, userId, Skip: 0, Take: 1),
            cancellationToken);

        return JsonSerializer.Serialize(new
        {
            project = new { project.Id, project.Name, project.Slug, project.Description },
            specCount = specs.TotalCount,
            environmentCount = project.Environments.Count,
            environments = project.Environments.Select(e => new { e.Name, e.Type })
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "search"), Description(
        "Search across API specs and endpoints in the active project by name, path, or description. " +
        "Returns matching specs and endpoints. Requires project context.")]
    [RequireMcpPermission("projects:read", "specs:read")]
    public static async Task<string> Search(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Search query string (matches against names, paths, summaries, descriptions)")] string query,
        [Description("Maximum number of results per category (default 10, max 50)")] int limit = 10,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Out-of-range limits are pulled into 1 to 50 before querying; for example 0 becomes 1 and
        // 200 becomes 50.
        limit = Math.Clamp(limit, 1, 50);

        var result = await mediator.Send(
            new SearchProjectQuery(orgId, session.ProjectPublicId!.Value, userId, query, limit),
            cancellationToken);

        return JsonSerializer.Serialize(new
        {
            query,
            specs = result.Specs.Select(s => new
            {
                s.Id,
                s.Name,
                s.Version,
                s.Description
            }),
            endpoints = result.Endpoints.Select(e => new
            {
                e.Id,
                e.Path,
                e.Method,
                e.Summary,
                e.SpecName
            }),
            totalResults = result.Specs.Count + result.Endpoints.Count
        }, McpToolHelper.JsonOptions);
    }
}
