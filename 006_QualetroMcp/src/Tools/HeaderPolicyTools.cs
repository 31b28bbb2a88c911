/*
 * Exposes header policies, organization-wide header policies and header exclusions as MCP tools.
 * Each tool turns string arguments into MediatR queries or commands and returns the result
 * serialized as JSON. Every tool first resolves the session through ResolveLevel, ResolveProject
 * or ResolveOrg. These demand project or organization context and supply the user id and org id.
 * The level argument then selects a spec-level or project-level request type. The manage tools
 * branch on a case-insensitive action. For 'update', they read the current policy first and fill
 * omitted fields from it, then send the caller's row version. Scope text goes through ParseScopes,
 * and small helpers shape the status replies.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// The class has no fields. Every tool is a static method whose dependencies arrive as parameters,
/// so calls share nothing here beyond what the session store and mediator hold.
/// </summary>
[McpServerToolType]
public class HeaderPolicyTools
{
    /// <summary>
    /// Captures the org/project context, the read/write level and — for spec level only — the spec id,
    /// so list/get/manage/delete share one level resolution.
    /// </summary>
    internal record LevelContext(
        McpSessionContext Session,
        long UserId,
        long OrgId,
        Guid ProjectId,
        bool IsSpec,
        Guid? SpecId);

    /// <summary>
    /// The spec and project queries both return Items and TotalCount, so one reply shape serves
    /// both levels. Only the spec query carries the user id.
    /// </summary>
    [McpServerTool(Name = "list_header_policies")]
    [RequireMcpPermission("specs:read")]
    [Description("List the header policies defined at one level: 'spec' (needs specId) or 'project'. Returns the ids, priorities and rowVersions needed to change them. This lists the policy objects — for the resolved header cascade on an endpoint use get_header_policies, for one response get_resolved_headers. Requires project context.")]
    public static async Task<string> ListHeaderPolicies(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which level to read: 'spec' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        CancellationToken cancellationToken = default)
    {
        // An invalid level throws before the session is checked, because ResolveLevel validates
        // the level string first. At spec level, a missing or unparsable specId also fails here,
        // before any query is sent.
        var ctx = ResolveLevel(server, sessionStore, currentUser, level, specId);

        // ResolveLevel fills SpecId whenever IsSpec is true, so the null-forgiving access matches
        // that pairing. The project-level query is scoped only by org and project, with no spec or
        // user.
        var result = ctx.IsSpec
            ? await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicies.GetHeaderPoliciesQuery(
                ctx.OrgId, ctx.ProjectId, ctx.SpecId!.Value, ctx.UserId), cancellationToken)
            : await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicies.GetProjectHeaderPoliciesQuery(
                ctx.OrgId, ctx.ProjectId), cancellationToken);

        // The reply echoes the canonical lower-case level, not the caller's spelling, so 'Spec'
        // comes back as 'spec'.
        return JsonSerializer.Serialize(new { level = ctx.IsSpec ? "spec" : "project", items = result.Items, totalCount = result.TotalCount }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// At spec level this can run two queries: the policy itself and, on request, its impact. At
    /// project level it runs only the policy lookup.
    /// </summary>
    [McpServerTool(Name = "get_header_policy")]
    [RequireMcpPermission("specs:read")]
    [Description("Get one header policy with its scopes, assigned header components and rowVersion. Level 'spec' (needs specId) or 'project'. Set includeImpact to also see which endpoints and responses it touches and which policies conflict with it — spec level only. Requires project context.")]
    public static async Task<string> GetHeaderPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the header policy")] string policyId,
        [Description("Which level to read: 'spec' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        [Description("Also report affected endpoints and conflicting policies — spec level only (default false)")] bool includeImpact = false,
        CancellationToken cancellationToken = default)
    {
        var ctx = ResolveLevel(server, sessionStore, currentUser, level, specId);
        // The policy id is parsed after the level and context checks, so a bad level or a missing
        // project context is reported before a malformed policyId.
        var policyGuid = McpToolHelper.ParseGuid(policyId, "policyId");

        // Asking for impact at project level is rejected up front, before any query runs. The
        // caller gets an error instead of a silent null impact.
        if (includeImpact && !ctx.IsSpec)
            throw new McpContextException("includeImpact is only available at spec level — there is no impact analysis for project policies.");

        // impact stays null unless the level is spec and includeImpact is true. It is still
        // written into the reply object as the 'impact' member.
        HeaderPolicyImpactDto? impact = null;
        HeaderPolicyDetailDto policy;

        if (ctx.IsSpec)
        {
            // The spec lookup is scoped by project, spec and user but not by org. The project
            // lookup below is scoped by org and project instead.
            policy = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyById.GetHeaderPolicyByIdQuery(
                ctx.ProjectId, ctx.SpecId!.Value, policyGuid, ctx.UserId), cancellationToken);

            // The impact query runs only after the policy lookup has completed, so a policy that
            // cannot be found fails before the impact is computed.
            if (includeImpact)
                impact = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyImpact.GetHeaderPolicyImpactQuery(
                    ctx.ProjectId, ctx.SpecId!.Value, policyGuid, ctx.UserId), cancellationToken);
        }
        else
        {
            policy = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicyById.GetProjectHeaderPolicyByIdQuery(
                ctx.OrgId, ctx.ProjectId, policyGuid), cancellationToken);
        }

        return JsonSerializer.Serialize(new { level = ctx.IsSpec ? "spec" : "project", policy, impact }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches one of four actions on a policy at spec or project level. Deletion is a separate
    /// tool with its own permission.
    /// </summary>
    [McpServerTool(Name = "manage_header_policy")]
    [RequireMcpPermission("specs:write")]
    [Description("Create, update, enable/disable or reorder header policies at spec or project level. 'create' needs name and scopes; 'update' needs policyId and rowVersion and REPLACES the policy — omitted fields, including scopes and headerComponentIds, are carried over from the current state; 'toggle' needs policyId and isEnabled; 'reorder' needs policyIds, every policy of that level in the wanted order (lower position wins on conflicts). Deleting is delete_header_policy. Requires project context.")]
    public static async Task<string> ManageHeaderPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which level to write: 'spec' or 'project'")] string level,
        [Description("What to do: 'create', 'update', 'toggle' or 'reorder'")] string action,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        [Description("Public ID (GUID) of the policy — required for 'update' and 'toggle'")] string? policyId = null,
        [Description("Base64-encoded row version from list_header_policies — required for 'update'")] string? rowVersion = null,
        [Description("Policy name — required for 'create'")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("Which responses the policy applies to, comma-separated: 'all', a range ('2xx', '4xx', '5xx') or an exact status code (e.g. '404') — required for 'create', e.g. '2xx,404'")] string? scopes = null,
        [Description("Header component IDs (GUIDs) the policy applies, comma-separated and in the wanted order. They must live at the same level as the policy.")] string? headerComponentIds = null,
        [Description("Whether the policy is active — required for 'toggle'")] bool? isEnabled = null,
        [Description("Policy IDs (GUIDs) in the wanted order — required for 'reorder'")] string? policyIds = null,
        CancellationToken cancellationToken = default)
    {
        // The level and its context are resolved before the action is read. A bad level or a
        // missing specId fails even when the action itself is invalid.
        var ctx = ResolveLevel(server, sessionStore, currentUser, level, specId);

        // The action is matched after lower-casing, so 'Create' and 'CREATE' both select the
        // create branch.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Name and scopes are mandatory for create, while header components are optional.
                // A null, empty or whitespace headerComponentIds becomes an empty list through
                // ParseOptionalGuidList.
                var resolvedName = McpToolHelper.RequiredText(name, nameof(name), action);
                // Example: scopes '2xx, 404' splits into '2xx' and '404', which become a 'range'
                // input for 2xx and an 'exact' input for status 404.
                var resolvedScopes = ParseScopes(McpToolHelper.RequiredText(scopes, nameof(scopes), action));
                var resolvedComponents = ParseOptionalGuidList(headerComponentIds, nameof(headerComponentIds));

                // Both create commands take the same name, description, scopes and components.
                // They differ only in whether a spec id is included.
                HeaderPolicyDetailDto created = ctx.IsSpec
                    ? await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.CreateHeaderPolicyCommand(
                        ctx.OrgId, ctx.ProjectId, ctx.SpecId!.Value,
                        resolvedName, description,
                        resolvedScopes, resolvedComponents, ctx.UserId), cancellationToken)
                    : await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderPolicy.CreateProjectHeaderPolicyCommand(
                        ctx.OrgId, ctx.ProjectId,
                        resolvedName, description,
                        resolvedScopes, resolvedComponents, ctx.UserId), cancellationToken);

                // The create reply includes priority and rowVersion, which a caller needs for a
                // later reorder or update.
                return Created(created);
            }
            case "update":
            {
                // The id is checked before the row version, so when both are absent the policyId
                // error is the one reported.
                var id = McpToolHelper.RequiredGuid(policyId, nameof(policyId), action);
                // The row version arrives as Base64 text and is decoded to bytes here. Text that
                // is not valid Base64 makes Convert.FromBase64String throw a FormatException.
                var version = Convert.FromBase64String(McpToolHelper.RequiredText(rowVersion, nameof(rowVersion), action));

                // name, scopes and components are replaced wholesale, so carry over whatever the
                // caller left out instead of pushing that bookkeeping onto them.
                HeaderPolicyDetailDto current = ctx.IsSpec
                    ? await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyById.GetHeaderPolicyByIdQuery(
                        ctx.ProjectId, ctx.SpecId!.Value, id, ctx.UserId), cancellationToken)
                    : await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicyById.GetProjectHeaderPolicyByIdQuery(
                        ctx.OrgId, ctx.ProjectId, id), cancellationToken);

                // A non-null scopes value replaces the whole list, and an empty one is rejected by
                // ParseScopes. Only null copies the stored scopes.
                List<Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput> resolvedScopes =
                    scopes != null ? ParseScopes(scopes) : CarryScopes(current);
                // Any non-null headerComponentIds replaces the component list. Null copies the
                // current components in their SortOrder order through CarryComponents.
                List<Guid> resolvedComponents =
                    headerComponentIds != null ? McpToolHelper.ParseGuidList(headerComponentIds, nameof(headerComponentIds)) : CarryComponents(current);

                // Each null argument falls back to the stored value. As a result, update cannot
                // set the description to null; passing null keeps the old text. The command
                // carries the caller's decoded row version, not the one just read.
                HeaderPolicyDetailDto updated = ctx.IsSpec
                    ? await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.UpdateHeaderPolicy.UpdateHeaderPolicyCommand(
                        ctx.OrgId, ctx.ProjectId, ctx.SpecId!.Value, id,
                        name ?? current.Name, description ?? current.Description, isEnabled ?? current.IsEnabled,
                        resolvedScopes, resolvedComponents, ctx.UserId, version), cancellationToken)
                    : await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderPolicy.UpdateProjectHeaderPolicyCommand(
                        ctx.OrgId, ctx.ProjectId, id,
                        name ?? current.Name, description ?? current.Description, isEnabled ?? current.IsEnabled,
                        resolvedScopes, resolvedComponents, ctx.UserId, version), cancellationToken);

                // The reply returns the new rowVersion, which the caller must pass on its next
                // update.
                return Updated(updated);
            }
            case "toggle":
            {
                // isEnabled is a nullable bool rather than text, so it is checked by hand instead
                // of through RequiredText.
                var id = McpToolHelper.RequiredGuid(policyId, nameof(policyId), action);
                if (isEnabled == null)
                    throw new McpContextException("isEnabled is required for action 'toggle'.");

                if (ctx.IsSpec)
                    await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ToggleHeaderPolicy.ToggleHeaderPolicyCommand(
                        ctx.OrgId, ctx.ProjectId, ctx.SpecId!.Value, id, isEnabled.Value, ctx.UserId), cancellationToken);
                else
                    await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ToggleProjectHeaderPolicy.ToggleProjectHeaderPolicyCommand(
                        ctx.OrgId, ctx.ProjectId, id, isEnabled.Value, ctx.UserId), cancellationToken);

                // The status reflects the requested state as sent. It is not read back from the
                // stored policy.
                return JsonSerializer.Serialize(new { status = isEnabled.Value ? "enabled" : "disabled", id }, McpToolHelper.JsonOptions);
            }
            case "reorder":
            {
                // The ids are kept in the order given, and that order is what the command
                // receives. The reply counts the parsed ids.
                var orderedIds = McpToolHelper.ParseGuidList(McpToolHelper.RequiredText(policyIds, nameof(policyIds), action), nameof(policyIds));

                if (ctx.IsSpec)
                    await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ReorderHeaderPolicies.ReorderHeaderPoliciesCommand(
                        ctx.OrgId, ctx.ProjectId, ctx.SpecId!.Value, orderedIds, ctx.UserId), cancellationToken);
                else
                    await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ReorderProjectHeaderPolicies.ReorderProjectHeaderPoliciesCommand(
                        ctx.OrgId, ctx.ProjectId, orderedIds, ctx.UserId), cancellationToken);

                return Reordered(orderedIds.Count);
            }
            // Unrecognized actions throw here, but only after the level and spec context have
            // already been validated.
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'toggle' or 'reorder'.");
        }
    }

    /// <summary>
    /// Unlike the other project-level tools, deletion requires the 'specs:delete' permission.
    /// </summary>
    [McpServerTool(Name = "delete_header_policy")]
    [RequireMcpPermission("specs:delete")]
    [Description("Delete a header policy at spec or project level. Check get_header_policy with includeImpact first to see what stops receiving the headers. Requires project context.")]
    public static async Task<string> DeleteHeaderPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the header policy")] string policyId,
        [Description("Which level the policy lives at: 'spec' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        CancellationToken cancellationToken = default)
    {
        var ctx = ResolveLevel(server, sessionStore, currentUser, level, specId);
        // At spec level the policy id is parsed only after specId has passed, so errors come back
        // in the order level, context, specId, policyId.
        var policyGuid = McpToolHelper.ParseGuid(policyId, "policyId");

        // The spec delete command carries the spec id. The project delete command is scoped by org
        // and project alone.
        if (ctx.IsSpec)
            await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.DeleteHeaderPolicy.DeleteHeaderPolicyCommand(
                ctx.OrgId, ctx.ProjectId, ctx.SpecId!.Value, policyGuid, ctx.UserId), cancellationToken);
        else
            await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.DeleteProjectHeaderPolicy.DeleteProjectHeaderPolicyCommand(
                ctx.OrgId, ctx.ProjectId, policyGuid, ctx.UserId), cancellationToken);

        // The reply echoes the parsed GUID rather than the raw input string.
        return Deleted(policyGuid);
    }

    /// <summary>
    /// Works on organization context rather than project context. Only the org id from ResolveOrg
    /// is used; the session and user id are discarded.
    /// </summary>
    [McpServerTool(Name = "list_org_header_policies")]
    [RequireMcpPermission("org:manage-governance")]
    [Description("List the organization-wide header policies — the ones every project and spec inherits. Requires organization context.")]
    public static async Task<string> ListOrgHeaderPolicies(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // The org id comes from the session when the session holds one, and otherwise from the
        // current user.
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        var result = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicies.GetOrgHeaderPoliciesQuery(orgId), cancellationToken);
        return JsonSerializer.Serialize(new { items = result.Items, totalCount = result.TotalCount }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_org_header_policy")]
    [RequireMcpPermission("org:manage-governance")]
    [Description("Get one organization-wide header policy with its scopes, header components and rowVersion. Requires organization context.")]
    public static async Task<string> GetOrgHeaderPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the header policy")] string policyId,
        CancellationToken cancellationToken = default)
    {
        // Needs organization context only, with no project or level, so the query is keyed by org
        // id and policy id.
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        // The policy id is parsed inside the request construction, so a malformed id throws before
        // the query is sent.
        var policy = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicyById.GetOrgHeaderPolicyByIdQuery(
            orgId, McpToolHelper.ParseGuid(policyId, nameof(policyId))), cancellationToken);
        return JsonSerializer.Serialize(new { policy }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike the project and spec tool, this one also handles 'delete' as an action. All actions
    /// share the 'org:manage-governance' permission.
    /// </summary>
    [McpServerTool(Name = "manage_org_header_policy")]
    [RequireMcpPermission("org:manage-governance")]
    [Description("Create, update, delete, enable/disable or reorder organization-wide header policies. 'create' needs name and scopes; 'update' needs policyId and rowVersion and REPLACES the policy, omitted fields are carried over; 'delete' and 'toggle' need policyId ('toggle' also isEnabled); 'reorder' needs policyIds. These apply to every project in the organization. Requires organization context.")]
    public static async Task<string> ManageOrgHeaderPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete', 'toggle' or 'reorder'")] string action,
        [Description("Public ID (GUID) of the policy — required for 'update', 'delete' and 'toggle'")] string? policyId = null,
        [Description("Base64-encoded row version from list_org_header_policies — required for 'update'")] string? rowVersion = null,
        [Description("Policy name — required for 'create'")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("Which responses the policy applies to, comma-separated: 'all', a range ('2xx', '4xx', '5xx') or an exact status code — required for 'create'")] string? scopes = null,
        [Description("Header component IDs (GUIDs) the policy applies, comma-separated and in the wanted order. They must be organization-level components.")] string? headerComponentIds = null,
        [Description("Whether the policy is active — required for 'toggle'")] bool? isEnabled = null,
        [Description("Policy IDs (GUIDs) in the wanted order — required for 'reorder'")] string? policyIds = null,
        CancellationToken cancellationToken = default)
    {
        // The user id is kept here because every org command records it, unlike the org read
        // tools, which discard it.
        var (_, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);

        switch (action.ToLowerInvariant())
        {
            // Create validates its inputs inline.
            case "create":
            {
                // C# evaluates arguments left to right, so a missing name is reported before
                // missing or invalid scopes, and both before a malformed component id.
                var created = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgHeaderPolicy.CreateOrgHeaderPolicyCommand(
                    orgId, McpToolHelper.RequiredText(name, nameof(name), action), description,
                    ParseScopes(McpToolHelper.RequiredText(scopes, nameof(scopes), action)),
                    ParseOptionalGuidList(headerComponentIds, nameof(headerComponentIds)),
                    userId), cancellationToken);
                return Created(created);
            }
            case "update":
            {
                var id = McpToolHelper.RequiredGuid(policyId, nameof(policyId), action);
                var version = Convert.FromBase64String(McpToolHelper.RequiredText(rowVersion, nameof(rowVersion), action));

                // The current policy is read first so that omitted fields can be carried over.
                // This follows the same rules as the project and spec update: null keeps the
                // stored value, and a non-null value replaces it.
                var current = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicyById.GetOrgHeaderPolicyByIdQuery(orgId, id), cancellationToken);

                var updated = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgHeaderPolicy.UpdateOrgHeaderPolicyCommand(
                    orgId, id,
                    name ?? current.Name, description ?? current.Description, isEnabled ?? current.IsEnabled,
                    scopes != null ? ParseScopes(scopes) : CarryScopes(current),
                    headerComponentIds != null ? McpToolHelper.ParseGuidList(headerComponentIds, nameof(headerComponentIds)) : CarryComponents(current),
                    userId, version), cancellationToken);
                return Updated(updated);
            }
            case "delete":
            {
                // Delete needs only the policy id. No row version is sent.
                var id = McpToolHelper.RequiredGuid(policyId, nameof(policyId), action);
                await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgHeaderPolicy.DeleteOrgHeaderPolicyCommand(orgId, id, userId), cancellationToken);
                return Deleted(id);
            }
            case "toggle":
            {
                // Toggle requires both the id and an explicit isEnabled, checked in that order.
                var id = McpToolHelper.RequiredGuid(policyId, nameof(policyId), action);
                if (isEnabled == null)
                    throw new McpContextException("isEnabled is required for action 'toggle'.");

                await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ToggleOrgHeaderPolicy.ToggleOrgHeaderPolicyCommand(orgId, id, isEnabled.Value, userId), cancellationToken);
                // As at project level, the reply states the requested status, not one read back.
                return JsonSerializer.Serialize(new { status = isEnabled.Value ? "enabled" : "disabled", id }, McpToolHelper.JsonOptions);
            }
            case "reorder":
            {
                // The parsed ids go to the command in the given order. The reply reports how many
                // were sent.
                var orderedIds = McpToolHelper.ParseGuidList(McpToolHelper.RequiredText(policyIds, nameof(policyIds), action), nameof(policyIds));
                await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ReorderOrgHeaderPolicies.ReorderOrgHeaderPoliciesCommand(orgId, orderedIds, userId), cancellationToken);
                return Reordered(orderedIds.Count);
            }
            default:
                // Lists all five accepted actions, unlike the four in the project-level message.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete', 'toggle' or 'reorder'.");
        }
    }

    /// <summary>
    /// Exclusions use the levels 'response' and 'project' rather than 'spec' and 'project', so they
    /// have their own level parser.
    /// </summary>
    [McpServerTool(Name = "list_header_exclusions")]
    [RequireMcpPermission("specs:read")]
    [Description("List the headers excluded from the policy cascade. Level 'response' (needs specId and responseId) covers one endpoint response, 'project' the whole project. Requires project context.")]
    public static async Task<string> ListHeaderExclusions(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which level to read: 'response' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'response'")] string? specId = null,
        [Description("Public ID (GUID) of the endpoint response — required for level 'response'")] string? responseId = null,
        CancellationToken cancellationToken = default)
    {
        // Project context is checked before the level string, which is the reverse of
        // ResolveLevel. With both problems present, the context error is the one reported.
        var (session, userId, _) = ResolveProject(server, sessionStore, currentUser);
        // isResponse is true for 'response' and false for 'project'. Any other value throws.
        var isResponse = ParseExclusionLevel(level);

        // At response level, specId is required before responseId. The level string is passed as
        // the context for RequiredGuid's error.
        var result = isResponse
            ? await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderExclusions.GetHeaderExclusionsQuery(
                session.ProjectPublicId!.Value, McpToolHelper.RequiredGuid(specId, nameof(specId), level), McpToolHelper.RequiredGuid(responseId, nameof(responseId), level), userId), cancellationToken)
            : await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderExclusions.GetProjectHeaderExclusionsQuery(
                session.ProjectPublicId!.Value, userId), cancellationToken);

        // The reply echoes the caller's level lower-cased. It is already known to be one of the
        // two valid values.
        return JsonSerializer.Serialize(new { level = level.ToLowerInvariant(), items = result.Items, totalCount = result.TotalCount }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Adds or removes one exclusion at response or project level. Both actions carry the org id
    /// taken from the session.
    /// </summary>
    [McpServerTool(Name = "manage_header_exclusion")]
    [RequireMcpPermission("specs:write")]
    [Description("Exclude a policy header from one endpoint response ('response', needs specId and responseId) or from a whole project ('project'), or remove such an exclusion again. 'exclude' needs headerComponentId, 'remove' needs exclusionId from list_header_exclusions. Requires project context.")]
    public static async Task<string> ManageHeaderExclusion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which level to write: 'response' or 'project'")] string level,
        [Description("What to do: 'exclude' or 'remove'")] string action,
        [Description("Public ID (GUID) of the API specification — required for level 'response'")] string? specId = null,
        [Description("Public ID (GUID) of the endpoint response — required for level 'response'")] string? responseId = null,
        [Description("Public ID (GUID) of the header component to exclude — required for 'exclude'")] string? headerComponentId = null,
        [Description("Optional note why the header is excluded")] string? reason = null,
        [Description("Public ID (GUID) of the exclusion — required for 'remove'")] string? exclusionId = null,
        CancellationToken cancellationToken = default)
    {
        // The org id is taken along here because every exclusion command needs it, while the list
        // tool above drops it.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        var projectId = session.ProjectPublicId!.Value;
        // The level is validated before the action, so an invalid level is reported even when the
        // action is also wrong.
        var isResponse = ParseExclusionLevel(level);

        switch (action.ToLowerInvariant())
        {
            case "exclude":
            {
                // The component id is checked before specId and responseId, so a missing
                // headerComponentId is reported first.
                var componentId = McpToolHelper.RequiredGuid(headerComponentId, nameof(headerComponentId), action);
                var excluded = isResponse
                    ? await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ExcludeHeader.ExcludeHeaderCommand(
                        orgId, projectId, McpToolHelper.RequiredGuid(specId, nameof(specId), level), McpToolHelper.RequiredGuid(responseId, nameof(responseId), level),
                        componentId, reason, userId), cancellationToken)
                    : await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.ExcludeHeaderAtProject.ExcludeHeaderAtProjectCommand(
                        orgId, projectId, componentId, reason, userId), cancellationToken);
                // The reply returns the new exclusion id, which 'remove' needs later, together
                // with the component's name.
                return JsonSerializer.Serialize(new { status = "excluded", id = excluded.Id, headerComponentName = excluded.HeaderComponentName }, McpToolHelper.JsonOptions);
            }
            case "remove":
            {
                // Remove takes the exclusion id. At response level it also needs specId and
                // responseId, which are checked after the exclusion id.
                var id = McpToolHelper.RequiredGuid(exclusionId, nameof(exclusionId), action);
                if (isResponse)
                    await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.RemoveHeaderExclusion.RemoveHeaderExclusionCommand(
                        orgId, projectId, McpToolHelper.RequiredGuid(specId, nameof(specId), level), McpToolHelper.RequiredGuid(responseId, nameof(responseId), level), id, userId), cancellationToken);
                else
                    await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Commands.RemoveProjectHeaderExclusion.RemoveProjectHeaderExclusionCommand(
                        orgId, projectId, id, userId), cancellationToken);
                // The reply echoes the exclusion id that was sent.
                return JsonSerializer.Serialize(new { status = "removed", id }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'exclude' or 'remove'.");
        }
    }

    /// <summary>
    /// Returns the resolved header list for one response. It uses only project context and does not
    /// go through a level choice.
    /// </summary>
    [McpServerTool(Name = "get_resolved_headers")]
    [RequireMcpPermission("specs:read")]
    [Description("Get the headers that actually apply to one endpoint response after the full cascade — organization, project and spec policies, local overrides and exclusions — each with where it came from. get_header_policies does the same for a whole endpoint, grouped by status code. Requires project context.")]
    public static async Task<string> GetResolvedHeaders(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint response")] string responseId,
        CancellationToken cancellationToken = default)
    {
        // Only the session's project id and the user id are used. The org id is discarded.
        var (session, userId, _) = ResolveProject(server, sessionStore, currentUser);

        // Both ids are required parameters, so they go through ParseGuid instead of RequiredGuid.
        // Malformed input throws before the query is sent.
        var result = await mediator.Send(new Qualetro.Modules.ApiDesign.Application.Queries.GetResolvedHeaders.GetResolvedHeadersQuery(
            session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(specId, nameof(specId)), McpToolHelper.ParseGuid(responseId, nameof(responseId)), userId), cancellationToken);

        // The result is used directly as a collection, so totalCount is just its element count.
        return JsonSerializer.Serialize(new { headers = result, totalCount = result.Count }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Shared by the four policy tools. It turns the level string and an optional specId into a
    /// LevelContext.
    /// </summary>
    internal static LevelContext ResolveLevel(McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, string level, string? specId)
    {
        // The level is matched case-insensitively before any session work, so 'Project' selects
        // the project level.
        var isSpec = level.ToLowerInvariant() switch
        {
            "spec" => true,
            "project" => false,
            _ => throw new McpContextException($"Invalid level '{level}'. Use 'spec' or 'project'.")
        };

        // Project context is required at both levels, because spec-level policies are also
        // addressed through a project.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);

        // specId is parsed only at spec level. At project level any supplied specId is ignored,
        // and SpecId stays null.
        return new LevelContext(
            session,
            userId,
            orgId,
            session.ProjectPublicId!.Value,
            isSpec,
            isSpec ? McpToolHelper.RequiredGuid(specId, nameof(specId), "spec") : null);
    }

    /// <summary>
    /// RequireProjectContext runs before the ids are read, so a session without a project never
    /// yields a context. An org id on the session takes precedence over the current user's org id.
    /// </summary>
    internal static (McpSessionContext Session, long UserId, long OrgId) ResolveProject(McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        return (session, currentUser.GetRequiredUserId(), session.OrganizationId ?? currentUser.GetRequiredOrganizationId());
    }

    /// <summary>
    /// Mirrors ResolveProject but demands organization context instead. The org tools use it, and
    /// they need no project.
    /// </summary>
    internal static (McpSessionContext Session, long UserId, long OrgId) ResolveOrg(McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        return (session, currentUser.GetRequiredUserId(), session.OrganizationId ?? currentUser.GetRequiredOrganizationId());
    }

    /// <summary>
    /// Maps the exclusion level onto a flag: true for 'response' and false for 'project'. Case is
    /// ignored, and any other value throws.
    /// </summary>
    private static bool ParseExclusionLevel(string level) => level.ToLowerInvariant() switch
    {
        "response" => true,
        "project" => false,
        _ => throw new McpContextException($"Invalid level '{level}'. Use 'response' or 'project'.")
    };

    /// <summary>
    /// Parses a comma-separated scope list. Accepts 'all', the ranges '2xx', '4xx', '5xx', or an
    /// exact status code such as '404'.
    /// </summary>
    private static List<Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput> ParseScopes(string value)
    {
        // Empty entries are dropped and whitespace is trimmed. ' 2xx ,, 404 ' yields '2xx' and
        // '404', while ',,' yields no tokens and is rejected below.
        var tokens = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
            throw new McpContextException("scopes must contain at least one entry.");

        // Tokens are converted in the order given. The first invalid token throws, and repeated
        // tokens are passed through unchanged.
        return tokens.Select(ParseScopeToken).ToList();
    }

    private static Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput ParseScopeToken(string token)
    {
        // Lower-casing lets 'ALL' and '4XX' match. The lower-cased form is also what gets stored
        // as the range.
        var lowered = token.ToLowerInvariant();

        if (lowered == "all")
            return new Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput("all", null, null);

        // Only these three ranges are accepted. '1xx' and '3xx' fail the integer parse below and
        // end in the error.
        if (lowered is "2xx" or "4xx" or "5xx")
            return new Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput("range", lowered, null);

        // Exact codes must fall within 100 to 599. '404' becomes an exact input for 404, while
        // '600' and '99' are rejected.
        if (int.TryParse(lowered, out var exact) && exact is >= 100 and <= 599)
            return new Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput("exact", null, exact);

        // The error quotes the token as written, before lower-casing.
        throw new McpContextException($"Invalid scope '{token}'. Use 'all', a range ('2xx', '4xx', '5xx') or a status code between 100 and 599.");
    }

    /// <summary>
    /// Rebuilds scope inputs from the stored scopes, field by field, so that an update without new
    /// scopes resends what is already stored.
    /// </summary>
    private static List<Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput> CarryScopes(HeaderPolicyDetailDto current) =>
        current.Scopes.Select(s => new Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput(s.ScopeType, s.StatusCodeRange, s.ExactStatusCode)).ToList();

    /// <summary>
    /// Components are sorted by SortOrder before their ids are taken. Stored orders 2, 0 and 1 come
    /// back as the components at 0, 1 and 2, which keeps the existing order on update.
    /// </summary>
    private static List<Guid> CarryComponents(HeaderPolicyDetailDto current) =>
        current.Headers.OrderBy(h => h.SortOrder).Select(h => h.HeaderComponentId).ToList();

    /// <summary>
    /// Null, empty or whitespace input gives an empty list rather than an error. Only create uses
    /// this; update treats any non-null value as a replacement.
    /// </summary>
    private static List<Guid> ParseOptionalGuidList(string? value, string paramName) =>
        string.IsNullOrWhiteSpace(value) ? [] : McpToolHelper.ParseGuidList(value, paramName);

    /// <summary>
    /// The create reply includes priority and rowVersion alongside id and name.
    /// </summary>
    private static string Created(HeaderPolicyDetailDto policy) =>
        JsonSerializer.Serialize(new { status = "created", id = policy.Id, name = policy.Name, priority = policy.Priority, rowVersion = policy.RowVersion }, McpToolHelper.JsonOptions);

    /// <summary>
    /// The update reply carries only the id and the new rowVersion for the next update.
    /// </summary>
    private static string Updated(HeaderPolicyDetailDto policy) =>
        JsonSerializer.Serialize(new { status = "updated", id = policy.Id, rowVersion = policy.RowVersion }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Shared by the spec, project and org delete paths.
    /// </summary>
    private static string Deleted(Guid id) =>
        JsonSerializer.Serialize(new { status = "deleted", id }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Reports how many ids the reorder request contained.
    /// </summary>
    private static string Reordered(int count) =>
        JsonSerializer.Serialize(new { status = "reordered", count }, McpToolHelper.JsonOptions);
}
