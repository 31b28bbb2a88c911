/*
 * Exposes MCP tools that set up and inspect a per-session context. The context is kept in an
 * McpSessionStore entry keyed by the server's session id, or "default" when the server has none.
 * set_context resolves a public organization GUID, and optionally a project GUID, against the
 * caller's memberships and stores both ids and names on the session. list_projects reads that
 * organization from the session, or from the current user when no session entry exists.
 * list_toolsets and enable_toolset report and widen which tool groups tools/list advertises, and
 * get_session_usage returns the counters held on the same session. Every tool returns a JSON
 * string built with the shared serializer options.
 */
using System.ComponentModel;
using System.Text.Json;
using Qualetro.Mcp.Metrics;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Application.Queries.GetMyOrganizations;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Queries.GetProjectById;
using Qualetro.Modules.Projects.Application.Queries.GetProjects;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Stateless holder of static tool methods; its collaborators arrive as method parameters and all
/// state lives on the session objects.
/// </summary>
[McpServerToolType]
public class ContextTools
{
    /// <summary>
    /// Forwards to the helper's options so every tool here serializes with the same settings.
    /// </summary>
    private static JsonSerializerOptions JsonOptions => McpToolHelper.JsonOptions;

    /// <summary>
    /// Binds the session to an organization in two checks: first the user's own organization list
    /// must contain the GUID, then the identity module must map it to an internal id for that same
    /// user. Failing either check throws the same NotFoundException, so a missing organization and
    /// a non-member look alike. A bad GUID string is handled by ParseGuid before anything else
    /// runs.
    /// </summary>
    [McpServerTool(Name = "set_context"), Description(
        "Set the active organization and optionally a project for this session. " +
        "Must be called before using any module-specific tools. " +
        "Pass the organization's public ID (GUID) and optionally a project's public ID. " +
        "Two areas are deliberately incomplete: billing and organization/access are read-only " +
        "(an agent must not grant rights or trigger cost), and gateway, service catalog and AI " +
        "assist have no tools at all while they are not generally available. Most toolsets " +
        "start hidden — call list_toolsets to see them and enable_toolset to add them.")]
    public static async Task<string> SetContext(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IIdentityModule identityModule,
        IMediator mediator,
        [Description("Public ID (GUID) of the organization to set as active context")] string organizationId,
        [Description("Public ID (GUID) of the project to set as active context (optional)")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var orgGuid = McpToolHelper.ParseGuid(organizationId, nameof(organizationId));
        var userId = currentUser.GetRequiredUserId();
        // Calls without a server session id all share the single "default" entry.
        var sessionId = server.SessionId ?? "default";
        // GetOrCreate is used here, unlike the list tools, so the first set_context in a session
        // creates its entry.
        var session = sessionStore.GetOrCreate(sessionId);

        // Resolve the public (API-facing) org GUID to the internal org id, strictly scoped to
        // the current user's membership — so a session can never target an org the user
        // doesn't belong to, and org ids never cross the AI-facing boundary as internal ids.
        var userOrgs = await mediator.Send(new GetMyOrganizationsQuery(userId), cancellationToken);
        var org = userOrgs.FirstOrDefault(o => o.Id == orgGuid)
                  ?? throw new NotFoundException("Organization not found or you are not a member of it.", "ORGANIZATION_NOT_FOUND");

        var orgId = await identityModule.GetOrganizationIdForMemberAsync(org.Id, userId, cancellationToken)
                    ?? throw new NotFoundException("Organization not found or you are not a member of it.", "ORGANIZATION_NOT_FOUND");

        // A project only belongs to one organization, so switching organizations drops the stored
        // project. Example: a session on org A with project P that sets org B reaches the response
        // with project null. On the first call the stored id is compared against the new one, and
        // a differing value clears the fields either way.
        if (session.OrganizationId != orgId)
        {
            session.ProjectId = null;
            session.ProjectPublicId = null;
            session.ProjectName = null;
        }
        session.OrganizationId = orgId;
        session.OrganizationPublicId = org.Id;
        session.OrganizationName = org.Name;
        // User fields are copied on every call so the session reflects whoever set the context
        // most recently.
        session.UserId = userId;
        session.UserPublicId = currentUser.UserPublicId;
        session.UserName = currentUser.Name;
        session.ApiKeyScopes = currentUser.ApiKeyScopes;
        session.LastAccessedAt = DateTime.UtcNow;

        // Omitting projectId leaves any project chosen by an earlier call for the same organization,
        // and the response then reports that project.
        if (projectId is not null)
        {
            var projGuid = McpToolHelper.ParseGuid(projectId, nameof(projectId));
            // The query is given the user id, so resolving the project goes through the same
            // user-scoped lookup as the organization; whatever it raises propagates out of the
            // tool.
            var project = await mediator.Send(new GetProjectByIdQuery(projGuid, userId), cancellationToken);

            // Only the public id and name of the project are stored here; the internal project id
            // is left null.
            session.ProjectId = null;
            session.ProjectPublicId = project.Id;
            session.ProjectName = project.Name;
        }

        var result = JsonSerializer.Serialize(
            new
            {
                status = "ok",
                organization = new { id = session.OrganizationPublicId, name = session.OrganizationName },
                project = session.ProjectPublicId.HasValue
                    ? new { id = session.ProjectPublicId, name = session.ProjectName }
                    : null,
                message = session.ProjectPublicId.HasValue
                    ? $"Context set to organization '{session.OrganizationName}', project '{session.ProjectName}'."
                    : $"Context set to organization '{session.OrganizationName}'. No project selected — call set_context with a projectId to select one."
            },
            JsonOptions);

        return result;
    }

    /// <summary>
    /// Needs no session: it reads the memberships straight from the authenticated user, which makes
    /// it usable before set_context.
    /// </summary>
    [McpServerTool(Name = "list_organizations"), Description(
        "List all organizations the authenticated user is a member of, including their role in each.")]
    public static async Task<string> ListOrganizations(
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var userId = currentUser.GetRequiredUserId();
        var orgs = await mediator.Send(new GetMyOrganizationsQuery(userId), cancellationToken);

        var result = JsonSerializer.Serialize(
            new
            {
                organizations = orgs.Select(o => new
                {
                    id = o.Id,
                    name = o.Name,
                    slug = o.Slug,
                    description = o.Description,
                    role = o.Role
                }),
                count = orgs.Count,
                message = "Use set_context with an organization ID to set the active context."
            },
            JsonOptions);

        return result;
    }

    /// <summary>
    /// When a session entry exists it must already hold an organization, checked by
    /// RequireOrgContext. With no entry, the organization comes from the current user instead.
    /// </summary>
    [McpServerTool(Name = "list_projects"), Description(
        "List all projects in the active organization. Requires organization context (call set_context first).")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> ListProjects(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Number of projects to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of projects to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var sessionId = server.SessionId ?? "default";
        var session = sessionStore.Get(sessionId);
        session?.RequireOrgContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session?.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Bounds take to 1..100, so 0 becomes 1 and 500 becomes 100; the response echoes the
        // clamped value.
        take = Math.Clamp(take, 1, 100);

        var projects = await mediator.Send(new GetProjectsQuery(orgId, userId, skip, take), cancellationToken);

        var result = JsonSerializer.Serialize(
            new
            {
                projects = projects.Select(p => new
                {
                    id = p.Id,
                    name = p.Name,
                    slug = p.Slug,
                    description = p.Description,
                    environmentCount = p.EnvironmentCount,
                    createdAt = p.CreatedAt
                }),
                count = projects.Count,
                skip,
                take,
                message = "Use set_context with an organization ID and project ID to set the active project."
            },
            JsonOptions);

        return result;
    }

    /// <summary>
    /// Builds one entry per registered toolset and decides its enabled flag from four sources, in
    /// this order: core, enabled in the session, allowed by API-key scopes, allowed by the OAuth
    /// role.
    /// </summary>
    [McpServerTool(Name = "list_toolsets"), Description(
        "List all toolsets (tool groups) with slug, tool count and whether they are visible in " +
        "this session. Core toolsets are always visible; enable others with enable_toolset. " +
        "API keys with scopes and OAuth sessions automatically see every tool their scopes " +
        "or role allow. Hidden tools stay callable — enabling only affects what tools/list advertises.")]
    public static async Task<string> ListToolsets(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        Qualetro.Shared.Authorization.IAuthorizationContext authorizationContext,
        CancellationToken cancellationToken = default)
    {
        var session = sessionStore.Get(server.SessionId ?? "default");
        // Scopes count only for API-key callers, and an empty scope list is treated as unscoped.
        // Example: an API key with zero scopes gets scoped false, and it also skips the role
        // branch because it is an API key, so its mode comes out as "staged".
        var scopes = currentUser.IsApiKeyAuthenticated ? currentUser.ApiKeyScopes : null;
        var scoped = scopes is not null && scopes.Count > 0;

        // OAuth session: resolve the caller's organization role so each toolset is annotated
        // with whether the caller's permissions (not just their view) let them use it.
        // API key with scopes: that branch takes precedence below (more restrictive).
        IReadOnlySet<string>? rolePermissions = null;
        // The role lookup runs only for authenticated non-API-key callers without scopes. A null
        // role, or a Custom role whose permission lookup returns null, leaves rolePermissions null
        // and the caller in staged mode.
        if (!scoped && currentUser.IsAuthenticated && !currentUser.IsApiKeyAuthenticated)
        {
            var role = await authorizationContext.GetCurrentRoleAsync(cancellationToken);
            if (role.HasValue)
                rolePermissions = role.Value == Qualetro.Shared.Authorization.MemberRole.Custom
                    ? (await authorizationContext.GetCustomPermissionsAsync(cancellationToken))?.ToHashSet(StringComparer.Ordinal)
                    : Qualetro.Shared.Authorization.RolePermissions.GetPermissions(role.Value);
        }

        // Inverts the tool-to-slug map into slug to tool names. Example: {a→testing, b→testing,
        // c→mocks} becomes testing→[a,b] and mocks→[c], giving toolCount 2 and 1.
        var toolsBySlug = McpToolsets.ToolToSlug
            .GroupBy(kv => kv.Value, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList(), StringComparer.Ordinal);

        var infos = McpToolsets.ByClassName.Values.OrderBy(t => t.Slug, StringComparer.Ordinal);
        // A toolset with no mapped tools gets toolCount 0 and can only be enabled by being core or
        // by the session flag, because the scope and role tests need at least one tool.
        var items = infos.Select(t => new
        {
            slug = t.Slug,
            name = t.DisplayName,
            toolCount = toolsBySlug.GetValueOrDefault(t.Slug)?.Count ?? 0,
            alwaysVisible = t.IsCore,
            enabled = t.IsCore
                || (session?.IsToolsetEnabled(t.Slug) ?? false)
                || (scoped && (toolsBySlug.GetValueOrDefault(t.Slug)?
                    .Any(tool => McpToolsets.ScopesAllow(scopes, tool)) ?? false))
                || (rolePermissions is not null && (toolsBySlug.GetValueOrDefault(t.Slug)?
                    .Any(tool => McpToolsets.PermissionsAllow(rolePermissions, tool)) ?? false)),
            description = t.Description
        });

        var result = JsonSerializer.Serialize(
            new
            {
                mode = scoped ? "scoped" : rolePermissions is not null ? "role" : "staged",
                toolsets = items,
                message = scoped
                    ? "This API key has scopes: every tool the scopes allow is already visible, across all toolsets. enable_toolset is not needed."
                    : rolePermissions is not null
                        ? "Signed in via OAuth: every tool your organization role allows is already visible, across all toolsets. enable_toolset is not needed."
                        : "Call enable_toolset with a comma-separated list of slugs to make more tools visible, e.g. enable_toolset('testing,mock-server')."
            },
            JsonOptions);

        return result;
    }

    /// <summary>
    /// Uses GetOrCreate, so enabling toolsets before set_context still creates and records a
    /// session entry.
    /// </summary>
    [McpServerTool(Name = "enable_toolset"), Description(
        "Enable one or more toolsets for this session so their tools appear in tools/list. " +
        "Pass a comma-separated list of toolset slugs (see list_toolsets). Sends a tools/list_changed notification; clients that ignore it can still call hidden tools directly.")]
    public static async Task<string> EnableToolset(
        McpServer server,
        McpSessionStore sessionStore,
        [Description("Comma-separated toolset slugs to enable, e.g. 'testing,mock-server'")] string names,
        CancellationToken cancellationToken = default)
    {
        // ParseSlugs turns the comma-separated input into the slug collection that is stored on
        // the session and echoed in the message.
        var slugs = McpToolsets.ParseSlugs(names);
        var sessionId = server.SessionId ?? "default";
        var session = sessionStore.GetOrCreate(sessionId);
        session.EnableToolsets(slugs);
        session.LastAccessedAt = DateTime.UtcNow;

        // The notification goes out after the session has been updated, so a client that
        // re-fetches tools/list sees the new groups.
        await server.SendNotificationAsync("notifications/tools/list_changed", cancellationToken);

        // Counts every tool mapped to a requested slug, leaving out core slugs because their tools
        // were visible already. Example: requesting "testing" with two mapped tools yields 2.
        var toolCount = McpToolsets.ToolToSlug.Count(kv => slugs.Contains(kv.Value) && !McpToolsets.CoreSlugs.Contains(kv.Value));

        var result = JsonSerializer.Serialize(
            new
            {
                status = "enabled",
                enabledToolsets = session.GetEnabledToolsets().Order(StringComparer.Ordinal),
                newlyVisibleToolCount = toolCount,
                message = $"Toolset(s) {string.Join(", ", slugs)} enabled. tools/list now includes their tools."
            },
            JsonOptions);

        return result;
    }

    /// <summary>
    /// Synchronous and read-only: it formats counters already kept on the session and changes
    /// nothing.
    /// </summary>
    [McpServerTool(Name = "get_session_usage"), Description(
        "Return usage metrics for the current MCP session: total tool calls, error count, " +
        "aggregate duration and response size, per-tool call counts, and session timestamps. " +
        "Metrics are in-memory and reset when the server restarts or the session goes idle.")]
    public static string GetSessionUsage(McpServer server, McpSessionStore sessionStore)
    {
        // Unlike the tools above, this goes through the helper rather than reading the store
        // directly.
        var session = McpToolHelper.GetSession(server, sessionStore);

        var result = JsonSerializer.Serialize(
            new
            {
                session = new
                {
                    createdAt = session.CreatedAt,
                    lastAccessedAt = session.LastAccessedAt,
                    organization = session.OrganizationPublicId.HasValue
                        ? new { id = session.OrganizationPublicId, name = session.OrganizationName }
                        : null,
                    project = session.ProjectPublicId.HasValue
                        ? new { id = session.ProjectPublicId, name = session.ProjectName }
                        : null
                },
                usage = new
                {
                    toolCalls = session.ToolCallCount,
                    toolErrors = session.ToolErrorCount,
                    totalToolDurationMs = session.TotalToolDurationMs,
                    totalResponseBytes = session.TotalResponseBytes,
                    lastToolName = session.LastToolName,
                    lastToolCallAt = session.LastToolCallAt,
                    callsByTool = session.GetCallsByTool()
                },
                note = "totalResponseBytes is response payload size (UTF-8), not LLM token usage — this MCP server does not invoke an LLM."
            },
            JsonOptions);

        return result;
    }
}
