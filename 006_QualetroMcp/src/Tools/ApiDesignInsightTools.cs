/*
 * Exposes three read-only MCP tools over API design data: spec promotions, artifacts out of sync
 * with their specs, and the audit log. Each tool resolves the caller's session context, turns
 * string GUIDs and dates into typed values, bounds its paging arguments, sends one MediatR query
 * and returns the result as JSON text. The two project-scoped tools share Resolve, which checks
 * project context and settles the organization ID. The audit log needs only organization context,
 * so it repeats that organization lookup inline.
 */
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiDesignAuditLog;
using Qualetro.Modules.ApiDesign.Application.Queries.GetArtifactSyncReviews;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecPromotions;
using Qualetro.Modules.Identity.Contracts;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace Qualetro.Mcp.Tools;

[McpServerToolType]
public class ApiDesignInsightTools
{
    [McpServerTool(Name = "list_promotions"), Description("List how versions of a spec reached their environments: which version, which environment, whether it was a rollback and whether it froze the version. get_environment_pins shows the current state; this is how it got there. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListPromotions(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional environment ID (GUID) to filter by")] string? environmentId = null,
        [Description("How many entries to return, newest first (default 50)")] int take = 50,
        CancellationToken cancellationToken = default
    )
    {
        // Resolve runs before any input is parsed, so a session without project context fails
        // before the spec ID is checked.
        var (session, userId, organizationId) = Resolve(server, sessionStore, currentUser);

        // The null-forgiving access to ProjectPublicId relies on Resolve having passed the project
        // context check. take is clamped into 1..200: 0 becomes 1 and 500 becomes 200. An absent
        // environmentId is passed as null rather than parsed.
        var logEntries = await mediator.Send(
            new GetSpecPromotionsQuery(
                session.ProjectPublicId!.Value,
                McpToolHelper.ParseGuid(specId, nameof(specId)),
                organizationId,
                environmentId is null ? null : McpToolHelper.ParseGuid(environmentId, nameof(environmentId)),
                Math.Clamp(take, 1, 200)),
            cancellationToken);

        // total is the count of entries actually returned, so it never exceeds the clamped take.
        return JsonSerializer.Serialize(new { entries = logEntries, total = logEntries.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "list_artifact_sync_reviews"), Description("List what in this project has fallen out of sync with the specs behind it — mocks, tests and monitors whose endpoint changed or disappeared. Worth reading after changing a draft: these are the follow-ups that change created. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListArtifactSyncReviews(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default
    )
    {
        // Only the session and organization are needed here; the user ID from Resolve is
        // discarded.
        var (session, _, organizationId) = Resolve(server, sessionStore, currentUser);

        var artifacts = await mediator.Send(
            new GetArtifactSyncReviewsQuery(session.ProjectPublicId!.Value, organizationId),
            cancellationToken);

        // As with promotions, total counts the returned items.
        return JsonSerializer.Serialize(new { items = artifacts, total = artifacts.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_audit_log"), Description("Read the API design audit log: who changed what, when, and whether it was a person or an API key. Filter by entityId for the history of one endpoint or schema — worth doing before changing something you did not write. Paginated; without filters it returns the whole organization's history newest first. Requires organization context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetAuditLog(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Optional spec ID (GUID) to filter by")] string? specId = null,
        [Description("Optional entity ID (GUID) — the endpoint, schema or folder to trace")] string? entityId = null,
        [Description("Optional entity type to filter by, e.g. 'endpoint', 'schema', 'folder'")] string? entityType = null,
        [Description("Optional action to filter by, e.g. 'created', 'updated', 'deleted'")] string? action = null,
        [Description("Optional numeric user ID to filter by")] long? actorUserId = null,
        [Description("Optional lower bound, ISO 8601 (e.g. '2026-07-01T00:00:00Z')")] string? dateFrom = null,
        [Description("Optional upper bound, ISO 8601")] string? dateTo = null,
        [Description("Page number, 1-based (default 1)")] int page = 1,
        [Description("Entries per page (default 50, max 200)")] int pageSize = 50,
        CancellationToken cancellationToken = default
    )
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Only organization context is checked here, so this tool works in sessions that have not
        // selected a project.
        session.RequireOrgContext();

        // The session's organization takes precedence. The current user's organization is used
        // only when the session has none.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The arguments are positional and must follow the query constructor's order, with action
        // and entityId after the paging values. page is raised to at least 1, so 0 or -3 become 1.
        // pageSize is clamped into 1..200.
        var result = await mediator.Send(
            new GetApiDesignAuditLogQuery(
                organizationId,
                specId is null ? null : McpToolHelper.ParseGuid(specId, nameof(specId)),
                entityType,
                actorUserId,
                ParseDate(dateFrom, nameof(dateFrom)),
                ParseDate(dateTo, nameof(dateTo)),
                Math.Max(page, 1),
                Math.Clamp(pageSize, 1, 200),
                action,
                entityId is null ? null : McpToolHelper.ParseGuid(entityId, nameof(entityId))),
            cancellationToken);

        // The query result is serialized as returned, without the items/total wrapper the other
        // two tools add.
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns the session together with the user and organization IDs, so each project-scoped tool
    /// makes one call to get all three.
    /// </summary>
    private static (McpSessionContext Session, long UserId, long OrganizationId) Resolve(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser
    )
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // The user ID is resolved on every call, even by callers that discard it.
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        return (session, userId, organizationId);
    }

    private static DateTime? ParseDate(string? value, string paramName)
    {
        // A missing bound means that side of the range is unfiltered.
        if (value is null)
            return null;

        // Parsing uses the invariant culture, so the result does not depend on server locale.
        // AdjustToUniversal converts an input with an offset to UTC, so a time given at +02:00
        // comes back two hours earlier. Unparseable text becomes an McpContextException that names
        // the parameter and echoes the value.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed))
            throw new McpContextException($"Invalid {paramName} '{value}'. Use ISO 8601, e.g. '2026-07-01T00:00:00Z'.");

        return parsed;
    }
}
