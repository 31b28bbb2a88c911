/*
 * Exposes the endpoint-editing operations of the API design module as MCP tools: listing and
 * reading endpoints, creating, updating, moving, deleting and restoring them, and editing their
 * parameters, request body, responses, response headers and security scheme assignments. Each tool
 * takes string arguments, fetches the session, demands a project context, turns IDs and enum words
 * into typed values, and sends one MediatR command or query whose result it serializes as a small
 * JSON reply. The tools that send a whole-object rewrite (update_endpoint, set_request_body,
 * update_response) first read the endpoint through GetEndpointByIdQuery and copy stored values the
 * caller did not pass, such as internal notes, fixture fields, headers and component links, into
 * the command. Concurrency-checked updates take a Base64 row version and hand the new one back, so
 * a client must pass the latest value on each later write.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.AddEndpointSecurityScheme;
using Qualetro.Modules.ApiDesign.Application.Commands.AddParameter;
using Qualetro.Modules.ApiDesign.Application.Commands.AddResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkDeleteEndpoints;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkMoveEndpoints;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteParameter;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteRequestBody;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.MoveEndpointToFolder;
using Qualetro.Modules.ApiDesign.Application.Commands.ReorderEndpoints;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.RemoveEndpointSecurityScheme;
using Qualetro.Modules.ApiDesign.Application.Commands.SetRequestBody;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseHeader;
using Qualetro.Modules.ApiDesign.Application.Commands.LinkResponseHeader;
using Qualetro.Modules.ApiDesign.Application.Commands.AddResponseHeader;
using Qualetro.Modules.ApiDesign.Application.Commands.UnlinkResponseHeader;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameter;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseHeader;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointsByIds;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectEndpointsOverview;
using Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Stateless holder of static tool methods; apart from the batch limit constant there are no
/// fields, so nothing carries over from one call to the next. Every public tool opens the same way:
/// fetch the session, demand project context, read the user ID, and, only where the command takes
/// it, the organization ID from the session or else from the user.
/// </summary>
[McpServerToolType]
public class EndpointTools
{
    /// <summary>
    /// How many endpoints the batch variant of get_endpoint will read in one call. Each one carries
    /// its full parameter, request-body and response set, so an unbounded batch would be an
    /// unbounded payload.
    /// </summary>
    private const int BatchEndpointLimit = 25;

    /// <summary>
    /// One tool covers three bulk actions on a single ID list, so the list is parsed once up front
    /// and each case only adds what its command needs: nothing for delete and reorder, an optional
    /// folder for move.
    /// </summary>
    [McpServerTool(Name = "bulk_update_endpoints")]
    [RequireMcpPermission("specs:write")]
    [Description("Act on many endpoints in one call. Actions: 'delete' removes them, 'move' puts them into a folder (omit folderId to move them to the root), 'reorder' sets their display order — for 'reorder' the endpointIds are the new order, so pass every endpoint you want ordered. Requires project context.")]
    public static async Task<string> BulkUpdateEndpoints(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What to do: 'delete', 'move' or 'reorder'")] string action,
        [Description("Endpoint IDs (GUIDs), comma-separated. For 'reorder' this is the new order.")] string endpointIds,
        [Description("Target folder ID (GUID) for 'move'; omit to move the endpoints to the root")] string? folderId = null,
        CancellationToken cancellationToken = default)
    {
        // RequireProjectContext must run before ProjectPublicId is read with the null-forgiving
        // operator below; keep this order when adding steps.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // The organization picked in the session wins; the current user's organization is only the
        // fallback when the session carries none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectGuid = session.ProjectPublicId!.Value;
        var specGuid = McpToolHelper.ParseGuid(specId, "specId");
        // The IDs are parsed before the action is checked, so a call with both a bad action and a
        // bad ID reports the ID first. Duplicates are not removed; they reach the command as
        // given.
        var endpointGuids = ParseGuidList(endpointIds, nameof(endpointIds));

        // Lowercased with the invariant culture, so 'Delete', 'MOVE' or 'reorder' all match; no
        // trimming is done, so ' move' falls to the default case.
        switch (action.ToLowerInvariant())
        {
            case "delete":
            {
                // The delete command takes an array while move and reorder take the list itself,
                // hence the ToArray here only. The count in the reply is what the handler returns,
                // not the number of IDs sent.
                var deleted = await mediator.Send(
                    new BulkDeleteEndpointsCommand(orgId, projectGuid, specGuid, endpointGuids.ToArray(), userId),
                    cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", count = deleted }, McpToolHelper.JsonOptions);
            }

            case "move":
            {
                // Only null means the root folder. An empty string is not null, so it goes to
                // ParseGuid like any other value.
                Guid? targetFolderGuid = folderId == null
                    ? null
                    : McpToolHelper.ParseGuid(folderId, nameof(folderId));

                var moved = await mediator.Send(
                    new BulkMoveEndpointsCommand(orgId, projectGuid, specGuid, endpointGuids, targetFolderGuid, userId),
                    cancellationToken);
                // The reply echoes the parsed folder, which is null for a move to the root.
                return JsonSerializer.Serialize(new { status = "moved", count = moved, folderId = targetFolderGuid }, McpToolHelper.JsonOptions);
            }

            case "reorder":
            {
                // The reorder command's result is not used; the order is the order of the parsed
                // list, so the first ID listed gets the first position.
                await mediator.Send(
                    new ReorderEndpointsCommand(orgId, projectGuid, specGuid, endpointGuids, userId),
                    cancellationToken);
                // The count is of the IDs sent, not a figure from the handler: reordering 'a,b,c'
                // reports count 3.
                return JsonSerializer.Serialize(new { status = "reordered", count = endpointGuids.Count }, McpToolHelper.JsonOptions);
            }

            default:
                // Reached for any word other than the three above after lowercasing, including an
                // empty string.
                throw new McpContextException($"Invalid action '{action}'. Use 'delete', 'move' or 'reorder'.");
        }
    }

    /// <summary>
    /// Restore needs the version as well as the spec, unlike delete_endpoint's reply which only
    /// echoes the endpoint ID.
    /// </summary>
    [McpServerTool(Name = "restore_endpoint")]
    [RequireMcpPermission("specs:write")]
    [Description("Restore a soft-deleted endpoint into its version. Requires project context.")]
    public static async Task<string> RestoreEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the endpoint belongs to")] string versionId,
        [Description("Public ID (GUID) of the deleted endpoint")] string endpointId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The three IDs are parsed in this order, so when several are malformed the error names
        // specId first.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));

        // The command goes out only after all parsing has passed, so bad input never reaches the
        // handler.
        await mediator.Send(new RestoreEndpointCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, endpointGuid, userId), cancellationToken);

        // The reply carries the parsed endpoint GUID rather than the raw string the caller sent.
        return JsonSerializer.Serialize(new { status = "restored", endpointId = endpointGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Parses the comma-separated ID lists the bulk commands take, rejecting empty input.
    /// </summary>
    private static List<Guid> ParseGuidList(string value, string paramName)
    {
        // TrimEntries runs before RemoveEmptyEntries drops blanks, so ' g1 , , g2 ,' yields two
        // parts and a string of only commas or spaces yields none.
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty input is refused here so the bulk commands never receive an empty set.
        if (parts.Length == 0)
            throw new McpContextException($"{paramName} must contain at least one ID.");

        // Each part is parsed with the same parameter name, so an error names the list but not
        // which position failed. Order is kept, which matters for reorder.
        return parts.Select(p => McpToolHelper.ParseGuid(p, paramName)).ToList();
    }

    /// <summary>
    /// Two modes share one tool: per-spec listing with in-memory paging, and a project-wide
    /// overview that returns collision groups and counts instead of endpoints.
    /// </summary>
    [McpServerTool(Name = "list_endpoints")]
    [RequireMcpPermission("specs:read")]
    [Description("List all endpoints of an API specification. Optionally filter by version. Set scope to 'project' to look across every spec in the project instead — that returns the groups of endpoints colliding on method and path (gateway routing conflicts) plus counts, not the full list, and specId is then ignored. Requires project context (call set_context first).")]
    public static async Task<string> ListEndpoints(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter endpoints by a specific version")] string? versionId = null,
        [Description("Number of endpoints to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of endpoints to return (default 50, max 100)")] int take = 50,
        [Description("What to look at: 'spec' (default) or 'project'")] string scope = "spec",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Project scope aggregates across every spec, so there is no single spec to query.
        // 10000 endpoints is its ceiling; the report says whether it was truncated.
        if (scope.Equals("project", StringComparison.OrdinalIgnoreCase))
        {
            // The project branch never reads specId, versionId, skip or take, so a caller may pass
            // anything for them here. The 10000 ceiling is passed to the query, whose report says
            // whether it cut the set short.
            var overview = await mediator.Send(
                new GetProjectEndpointsOverviewQuery(orgId, session.ProjectPublicId!.Value, userId, 10000),
                cancellationToken);

            return JsonSerializer.Serialize(new
            {
                scope = "project",
                totalCount = overview.TotalCount,
                truncated = overview.Truncated,
                duplicateGroups = overview.DuplicateGroups
            }, McpToolHelper.JsonOptions);
        }

        // Checked after the project branch, so only a scope that is neither word reaches this
        // error, and it is raised before specId is parsed.
        if (!scope.Equals("spec", StringComparison.OrdinalIgnoreCase))
            throw new McpContextException($"Invalid scope '{scope}'. Use 'spec' or 'project'.");

        var specGuid = McpToolHelper.ParseGuid(specId, "specId");

        // An omitted version passes null, leaving the query to return endpoints of every version
        // of the spec.
        Guid? versionGuid = versionId != null
            ? McpToolHelper.ParseGuid(versionId, "versionId")
            : null;

        // Clamping keeps a page between 1 and 100 endpoints: take 0 becomes 1 and take 500 becomes
        // 100.
        take = Math.Clamp(take, 1, 100);

        // The whole endpoint list for the spec is fetched and paged below in memory, so skip and
        // take do not narrow the query itself.
        var endpoints = await mediator.Send(
            new GetEndpointsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId, null),
            cancellationToken);

        // Enumerable.Skip treats a negative count as zero, so skip -5 starts at the first
        // endpoint. With 120 endpoints, skip 100 and take 50 returns the last 20.
        var result = endpoints.Items.Skip(skip).Take(take).Select(e => new
        {
            e.Id, e.Path, e.Method, summary = e.Summary, operationId = e.OperationId,
            e.Tags, e.IsDeprecated, e.SortOrder, e.VersionId, e.FolderId,
            e.ParameterCount, e.ResponseCount
        });

        // totalCount is the size of the full list before paging, letting a client work out further
        // pages; skip is echoed as passed and take as clamped.
        return JsonSerializer.Serialize(new
        {
            endpoints = result,
            totalCount = endpoints.Items.Count,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The batch form is capped at BatchEndpointLimit; the single form goes through
    /// GetEndpointByIdQuery, which takes no organization ID.
    /// </summary>
    [McpServerTool(Name = "get_endpoint")]
    [RequireMcpPermission("specs:read")]
    [Description("Get detailed information about an endpoint including parameters, request body, responses, and security schemes. Pass endpointIds instead of endpointId to fetch several at once (up to 25) — the same detail per endpoint, in one call. Requires project context.")]
    public static async Task<string> GetEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint — omit when using endpointIds")] string? endpointId = null,
        [Description("Public IDs (GUIDs) of several endpoints, comma-separated, at most 25")] string? endpointIds = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, "specId");

        // When endpointIds is given, endpointId is ignored even if it was also passed.
        if (endpointIds != null)
        {
            var ids = McpToolHelper.ParseGuidList(endpointIds, "endpointIds");
            // The limit is checked after parsing, so the message can report the real count: 26 IDs
            // fails with 'got 26'.
            if (ids.Count > BatchEndpointLimit)
                throw new McpContextException(
                    $"endpointIds takes at most {BatchEndpointLimit} IDs, got {ids.Count}. Each " +
                    "one carries its parameters, request body and responses.");

            var detail = await mediator.Send(
                new GetEndpointsByIdsQuery(orgId, session.ProjectPublicId!.Value, specGuid, ids.ToArray(), userId),
                cancellationToken);

            // count is the number of entries the query returned, not the number of IDs asked for.
            return JsonSerializer.Serialize(new { endpoints = detail, count = detail.Count }, McpToolHelper.JsonOptions);
        }

        // The throw expression fires only when neither form of ID was given, since the batch
        // branch has already returned.
        var endpointGuid = McpToolHelper.ParseGuid(endpointId ?? throw new McpContextException("Pass endpointId or endpointIds."), "endpointId");
        var result = await mediator.Send(new GetEndpointByIdQuery(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The new endpoint goes into the given version, so versionId is required here though
    /// move_endpoint_to_folder does without it.
    /// </summary>
    [McpServerTool(Name = "create_endpoint")]
    [RequireMcpPermission("specs:write")]
    [Description("Create a new endpoint in an API specification. Requires a version ID because endpoints are version-scoped. Requires project context.")]
    public static async Task<string> CreateEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version to add the endpoint to")] string versionId,
        [Description("Endpoint path (e.g., '/users/{id}', '/orders')")] string path,
        [Description("HTTP method: 'get', 'post', 'put', 'patch', 'delete', 'head', 'options'")] string method,
        [Description("Short summary of what the endpoint does")] string? summary = null,
        [Description("Detailed description of the endpoint")] string? description = null,
        [Description("Unique operation ID (e.g., 'getUser', 'createOrder')")] string? operationId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, "specId");
        var versionGuid = McpToolHelper.ParseGuid(versionId, "versionId");
        // The method word is parsed before the command is sent, so an unknown verb fails without
        // touching the spec; the path is passed as given.
        var parsedMethod = ParseHttpMethod(method);

        var result = await mediator.Send(new CreateEndpointCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, path, parsedMethod,
            summary, description, operationId, userId), cancellationToken);

        // Only a few fields of the created endpoint are copied into the reply; the rest stays with
        // get_endpoint.
        return JsonSerializer.Serialize(new
        {
            status = "created",
            id = result.Id,
            path = result.Path,
            method = result.Method,
            summary = result.Summary,
            operationId = result.OperationId,
            createdAt = result.CreatedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends a full rewrite of the endpoint, so every field the caller leaves out goes to the
    /// command as null or its default, except internal notes, which are read back first.
    /// </summary>
    [McpServerTool(Name = "update_endpoint")]
    [RequireMcpPermission("specs:write")]
    [Description("Update an existing endpoint. Requires the rowVersion from get_endpoint for optimistic concurrency control (Base64-encoded string). Requires project context.")]
    public static async Task<string> UpdateEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("Public ID (GUID) of the endpoint to update")] string endpointId,
        [Description("Endpoint path (e.g., '/users/{id}')")] string path,
        [Description("HTTP method: 'get', 'post', 'put', 'patch', 'delete', 'head', 'options'")] string method,
        [Description("Base64-encoded row version from get_endpoint (for concurrency control)")] string rowVersion,
        [Description("Short summary of what the endpoint does")] string? summary = null,
        [Description("Detailed description of the endpoint")] string? description = null,
        [Description("Unique operation ID (e.g., 'getUser', 'createOrder')")] string? operationId = null,
        [Description("Comma-separated tags (e.g., 'users,admin,public')")] string? tags = null,
        [Description("Whether the endpoint is deprecated (default false)")] bool isDeprecated = false,
        [Description("Internal notes (not visible in public API docs). Omit to keep the existing notes.")] string? internalNotes = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var parsedMethod = ParseHttpMethod(method);
        // Omitted tags stay null; an empty or comma-only string becomes an empty array because
        // blanks are dropped after trimming.
        var tagsArray = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Convert.FromBase64String throws a FormatException on text that is not valid Base64,
        // before any read or write is sent.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        // InternalNotes has no omit distinction otherwise: setting null clears the notes the
        // endpoint already had. An agent updating a path-method or tags would silently wipe
        // notes it never knew existed.
        if (internalNotes == null)
        {
            // The extra read happens only when notes were omitted. If the endpoint is not found,
            // existing is null and the notes stay null.
            var existing = await mediator.Send(
                new GetEndpointByIdQuery(session.ProjectPublicId!.Value, specGuid, endpointGuid, userId),
                cancellationToken);
            internalNotes = existing?.InternalNotes;
        }

        // Summary, description, operationId and tags travel as the caller gave them, null
        // included; only internalNotes gets the read-back treatment above.
        var result = await mediator.Send(new UpdateEndpointCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, endpointGuid, path,
            parsedMethod, summary, description, operationId, tagsArray, isDeprecated, userId, rowVersionBytes, internalNotes), cancellationToken);

        // The new row version is handed back in Base64 so the caller can chain another update
        // without re-reading the endpoint.
        return JsonSerializer.Serialize(new { status = "updated", id = endpointGuid, rowVersion = Convert.ToBase64String(result.RowVersion) }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Removal needs specs:delete rather than the specs:write used by the other endpoint edits.
    /// </summary>
    [McpServerTool(Name = "delete_endpoint")]
    [RequireMcpPermission("specs:delete")]
    [Description("Delete an endpoint (soft delete). Requires project context.")]
    public static async Task<string> DeleteEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("Public ID (GUID) of the endpoint to delete")] string endpointId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));

        // The command receives both spec and version, and the reply echoes the endpoint GUID so a
        // caller can pass it to restore_endpoint.
        await mediator.Send(new DeleteEndpointCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, endpointGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", endpointId = endpointGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Single-endpoint counterpart of the bulk 'move' action, with the same rule that only a null
    /// folder means the root.
    /// </summary>
    [McpServerTool(Name = "move_endpoint_to_folder")]
    [RequireMcpPermission("specs:write")]
    [Description("Move an endpoint to a folder, or to root (ungrouped) by omitting folderId. Requires project context.")]
    public static async Task<string> MoveEndpointToFolder(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint to move")] string endpointId,
        [Description("Public ID (GUID) of the target folder, or omit to move to root (ungrouped)")] string? folderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        // The explicit Guid? type lets the conditional mix a Guid and null without a cast.
        Guid? folderGuid = folderId != null ? McpToolHelper.ParseGuid(folderId, nameof(folderId)) : null;

        await mediator.Send(new MoveEndpointToFolderCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, endpointGuid, folderGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "moved", id = endpointGuid, folderId = folderGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Case-insensitive map from the method word to HttpMethodType; 'GET' and 'get' both give Get,
    /// while surrounding spaces or a word like 'trace' throw with the accepted list.
    /// </summary>
    private static HttpMethodType ParseHttpMethod(string value) => value.ToLowerInvariant() switch
    {
        "get" => HttpMethodType.Get,
        "post" => HttpMethodType.Post,
        "put" => HttpMethodType.Put,
        "patch" => HttpMethodType.Patch,
        "delete" => HttpMethodType.Delete,
        "head" => HttpMethodType.Head,
        "options" => HttpMethodType.Options,
        _ => throw new McpContextException($"Invalid HTTP method '{value}'. Use 'get', 'post', 'put', 'patch', 'delete', 'head', or 'options'.")
    };

    /// <summary>
    /// Shared by add_parameter and update_parameter. manage_response_header does not call it and
    /// passes its schemaType text straight to the command.
    /// </summary>
    private static SchemaType ParseSchemaType(string value) => value.ToLowerInvariant() switch
    {
        "string" => SchemaType.String,
        "integer" => SchemaType.Integer,
        "number" => SchemaType.Number,
        "boolean" => SchemaType.Boolean,
        "array" => SchemaType.Array,
        "object" => SchemaType.Object,
        _ => throw new McpContextException($"Invalid schema type '{value}'. Use 'string', 'integer', 'number', 'boolean', 'array', or 'object'.")
    };

    /// <summary>
    /// Parameter tools send no organization ID; their commands take only the project, spec and
    /// endpoint.
    /// </summary>
    [McpServerTool(Name = "add_parameter")]
    [RequireMcpPermission("specs:write")]
    [Description("Add a parameter to an endpoint (path, query, header, or cookie parameter). Requires project context.")]
    public static async Task<string> AddParameter(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Parameter name (e.g., 'id', 'page', 'Authorization')")] string name,
        [Description("Parameter location: 'path', 'query', 'header', or 'cookie'")] string location,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array', 'object'")] string schemaType,
        [Description("Whether the parameter is required (default false, path params are always required)")] bool required = false,
        [Description("Description of the parameter")] string? description = null,
        [Description("Schema format (e.g., 'date-time', 'email', 'uuid', 'int32', 'int64')")] string? schemaFormat = null,
        [Description("Example value for the parameter")] string? example = null,
        [Description("Default value for the parameter")] string? defaultValue = null,
        [Description("Public ID (GUID) of a schema to link; when set, the parameter's schema is exported as a $ref to that component and schemaType is ignored on export.")] string? schemaId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        // The (Guid?) cast is needed because var gives the conditional no target type, and Guid
        // and null have no common type without it.
        var schemaGuid = schemaId != null ? McpToolHelper.ParseGuid(schemaId, nameof(schemaId)) : (Guid?)null;
        // Location is parsed before schema type, so with both wrong the error names the location
        // first.
        var parsedLocation = ParseParameterLocation(location);
        var parsedSchemaType = ParseSchemaType(schemaType);

        var result = await mediator.Send(new AddParameterCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, name, parsedLocation, parsedSchemaType,
            required, description, schemaFormat, example, defaultValue, userId, schemaGuid), cancellationToken);

        // The whole parameter returned by the handler is placed in the reply, row version included
        // if the handler returns one.
        return JsonSerializer.Serialize(new { status = "created", parameter = result }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Whole-parameter rewrite guarded by the parameter's own row version, not the endpoint's.
    /// </summary>
    [McpServerTool(Name = "update_parameter")]
    [RequireMcpPermission("specs:write")]
    [Description("Update an existing parameter on an endpoint (name, location, type, required, description, etc.). Requires the parameter's rowVersion for optimistic concurrency control. Requires project context.")]
    public static async Task<string> UpdateParameter(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Public ID (GUID) of the parameter to update")] string parameterId,
        [Description("Parameter name (e.g., 'id', 'page', 'Authorization')")] string name,
        [Description("Parameter location: 'path', 'query', 'header', or 'cookie'")] string location,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array', 'object'")] string schemaType,
        [Description("Base64-encoded row version of the parameter (for concurrency control)")] string rowVersion,
        [Description("Whether the parameter is required (default false, path params are always required)")] bool required = false,
        [Description("Description of the parameter")] string? description = null,
        [Description("Schema format (e.g., 'date-time', 'email', 'uuid', 'int32', 'int64')")] string? schemaFormat = null,
        [Description("Example value for the parameter")] string? example = null,
        [Description("Default value for the parameter")] string? defaultValue = null,
        [Description("Whether the parameter is deprecated (default false)")] bool isDeprecated = false,
        [Description("Public ID (GUID) of a schema to link; when set, the parameter's schema is exported as a $ref to that component and schemaType is ignored on export. Omitting it preserves an existing link.")] string? schemaId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var parameterGuid = McpToolHelper.ParseGuid(parameterId, nameof(parameterId));
        var schemaGuid = schemaId != null ? McpToolHelper.ParseGuid(schemaId, nameof(schemaId)) : (Guid?)null;
        var parsedLocation = ParseParameterLocation(location);
        var parsedSchemaType = ParseSchemaType(schemaType);
        // Decoding runs after the GUIDs and enum words are parsed, so a bad row version is
        // reported only once those have passed.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        // SchemaPublicId is passed by name so the optional link goes to the right parameter of the
        // command.
        var result = await mediator.Send<ConcurrencyResult>(new UpdateParameterCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, parameterGuid, name,
            parsedLocation, parsedSchemaType, required, description, schemaFormat,
            example, defaultValue, isDeprecated, userId, rowVersionBytes, SchemaPublicId: schemaGuid), cancellationToken);

        // The reply carries the new row version, which the next update_parameter call must pass.
        return JsonSerializer.Serialize(new { status = "updated", id = parameterGuid, rowVersion = Convert.ToBase64String(result.RowVersion) }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike update_parameter, deletion takes no row version.
    /// </summary>
    [McpServerTool(Name = "delete_parameter")]
    [RequireMcpPermission("specs:delete")]
    [Description("Delete a parameter from an endpoint. Requires project context.")]
    public static async Task<string> DeleteParameter(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Public ID (GUID) of the parameter to delete")] string parameterId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var parameterGuid = McpToolHelper.ParseGuid(parameterId, nameof(parameterId));

        await mediator.Send(new DeleteParameterCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, parameterGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", id = parameterGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Case-insensitive map of the four parameter locations; anything else throws with the accepted
    /// words.
    /// </summary>
    private static ParameterLocation ParseParameterLocation(string value) => value.ToLowerInvariant() switch
    {
        "path" => ParameterLocation.Path,
        "query" => ParameterLocation.Query,
        "header" => ParameterLocation.Header,
        "cookie" => ParameterLocation.Cookie,
        _ => throw new McpContextException($"Invalid parameter location '{value}'. Use 'path', 'query', 'header', or 'cookie'.")
    };

    /// <summary>
    /// Creates or replaces the request body while carrying the stored fixture fields and, unless
    /// told otherwise, the stored component link into the command.
    /// </summary>
    [McpServerTool(Name = "set_request_body")]
    [RequireMcpPermission("specs:write")]
    [Description("Set or update the request body for an endpoint. Provide either schemaJson (inline JSON Schema) or schemaId (reference to an existing schema), not both. A fixture-backed example reference is always preserved as-is; the request body component link is preserved unless requestBodyComponentId names a different one or detachRequestBodyComponent is true. While a component is linked the exported spec emits a $ref to that component and ignores schemaJson/schemaId — detach it to make them take effect. Requires project context.")]
    public static async Task<string> SetRequestBody(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Content type (e.g., 'application/json', 'multipart/form-data')")] string contentType,
        [Description("Whether the request body is required (default true)")] bool required = true,
        [Description("Description of the request body")] string? description = null,
        [Description("Inline JSON Schema definition as a string")] string? schemaJson = null,
        [Description("Example request body")] string? example = null,
        [Description("Public ID (GUID) of an existing schema to reference (alternative to schemaJson)")] string? schemaId = null,
        [Description("Base64-encoded row version (required when updating an existing request body)")] string? rowVersion = null,
        [Description("Public ID (GUID) of a reusable request body component to link. Omit to keep whatever component the request body is currently linked to.")] string? requestBodyComponentId = null,
        [Description("Set true to remove the request body component link, so the endpoint's own schemaId/schemaJson takes effect in the exported spec. Cannot be combined with requestBodyComponentId.")] bool detachRequestBodyComponent = false,
        CancellationToken cancellationToken = default)
    {
        // The two component flags are checked before the user ID or any GUID is read, so a
        // conflicting call fails before any other input is looked at.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // Omit has no representation here: when the caller does not pick a component we resolve
        // it from the body read below. A missing *requestBodyComponentId* therefore cannot mean
        // "detach", so detaching has to be its own flag.
        if (detachRequestBodyComponent && requestBodyComponentId != null)
            throw new McpContextException("Pass either requestBodyComponentId or detachRequestBodyComponent, not both.");

        var userId = currentUser.GetRequiredUserId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var schemaGuid = schemaId != null ? McpToolHelper.ParseGuid(schemaId, nameof(schemaId)) : (Guid?)null;
        // Without a row version the bytes stay null, which the create path takes; an update is
        // expected to supply one.
        var rowVersionBytes = rowVersion != null ? Convert.FromBase64String(rowVersion) : null;

        // SetRequestBodyCommand carries the example-fixture columns, so a write that omits them
        // would null out whatever fixture the body already used. Read the body first to carry
        // both across.
        var existing = await GetRequestBodyAsync(mediator, session.ProjectPublicId!.Value, specGuid, endpointGuid, userId, cancellationToken);

        // An omitted component ID preserves the existing link rather than clearing it; otherwise
        // the exported spec would silently fall back to schemaJson/schemaId.
        var componentId = detachRequestBodyComponent
            ? null
            : requestBodyComponentId != null
                ? McpToolHelper.ParseGuid(requestBodyComponentId, nameof(requestBodyComponentId))
                : existing?.RequestBodyComponentId;

        // componentId resolves three ways: detach gives null, an explicit ID gives that ID, and
        // otherwise the stored link, or null when there is no body yet. For example, with a stored
        // link C and neither flag nor ID, C is sent again.
        var projectPublicId = session.ProjectPublicId!.Value;
        // Fixture name and pipe come from the stored body, or null when the endpoint had none, so
        // the caller cannot change them through this tool.
        var result = await mediator.Send(new SetRequestBodyCommand(
            projectPublicId, specGuid, endpointGuid, contentType, required,
            description, schemaJson, example, schemaGuid, componentId, userId, rowVersionBytes,
            existing?.ExampleFixtureName, existing?.ExampleFixturePipe), cancellationToken);

        // The status word follows from whether a row version was passed, not from whether a body
        // already existed.
        return JsonSerializer.Serialize(new
        {
            status = rowVersion != null ? "updated" : "created",
            requestBody = result
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads the whole endpoint and returns only its request body; null covers both a missing
    /// endpoint and an endpoint without a body.
    /// </summary>
    private static async Task<Modules.ApiDesign.Contracts.Dtos.RequestBodyDto?> GetRequestBodyAsync(
        IMediator mediator, Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, long userId, CancellationToken cancellationToken)
    {
        var endpoint = await mediator.Send(
            new GetEndpointByIdQuery(projectPublicId, specPublicId, endpointPublicId, userId), cancellationToken);
        return endpoint?.RequestBody;
    }

    /// <summary>
    /// Unlike set_request_body, nothing is read first; the command removes the body as a whole.
    /// </summary>
    [McpServerTool(Name = "delete_request_body")]
    [RequireMcpPermission("specs:delete")]
    [Description("Remove an endpoint's request body entirely. To change it instead, use set_request_body; to only detach a linked component, use set_request_body with detachRequestBodyComponent. Requires project context.")]
    public static async Task<string> DeleteRequestBody(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint whose request body should be removed")] string endpointId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));

        await mediator.Send(new DeleteRequestBodyCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", endpointId = endpointGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Five actions share this tool, and each one needs a different set of IDs, so the optional
    /// arguments are checked per action by Required and RequiredText as the command is built.
    /// </summary>
    [McpServerTool(Name = "manage_response_header")]
    [RequireMcpPermission("specs:write")]
    [Description("Manage the headers a response declares. Actions: 'add' creates one on a response, 'update' replaces its fields, 'delete' removes it, 'link' points it at a reusable header component (the component then drives its shape), 'unlink' detaches it again and keeps the current values inline. 'add' and 'update' need name and schemaType; 'link' needs headerComponentId. Requires project context.")]
    public static async Task<string> ManageResponseHeader(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What to do: 'add', 'update', 'delete', 'link' or 'unlink'")] string action,
        [Description("Public ID (GUID) of the endpoint — required for 'add', 'update' and 'delete'")] string? endpointId = null,
        [Description("Public ID (GUID) of the response — required for 'add', 'update' and 'delete'")] string? responseId = null,
        [Description("Public ID (GUID) of the response header — required for everything but 'add'")] string? responseHeaderId = null,
        [Description("Header name (e.g. 'X-Rate-Limit') — required for 'add' and 'update'")] string? name = null,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array' or 'object' — required for 'add' and 'update'")] string? schemaType = null,
        [Description("Whether the header is always present (default false)")] bool required = false,
        [Description("Optional description")] string? description = null,
        [Description("Optional schema format (e.g. 'date-time', 'int64')")] string? schemaFormat = null,
        [Description("Optional example value")] string? example = null,
        [Description("Public ID (GUID) of the header component — required for 'link', optional on 'add'")] string? headerComponentId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        // Read once and reused in every branch; the spec ID is parsed before the action is
        // checked.
        var projectPublicId = session.ProjectPublicId!.Value;
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // Matching is case-insensitive, but error messages quote the action as the caller wrote
        // it.
        switch (action.ToLowerInvariant())
        {
            case "add":
            {
                // Arguments are evaluated left to right, so the first missing field is reported
                // first: with both endpointId and responseId absent, the error names endpointId.
                // Any non-null headerComponentId is parsed and sent as the component to link from
                // the start.
                var created = await mediator.Send(new AddResponseHeaderCommand(
                    projectPublicId, specGuid,
                    Required(endpointId, nameof(endpointId), action),
                    Required(responseId, nameof(responseId), action),
                    RequiredText(name, nameof(name), action),
                    RequiredText(schemaType, nameof(schemaType), action),
                    required, description, schemaFormat, example,
                    headerComponentId != null ? McpToolHelper.ParseGuid(headerComponentId, nameof(headerComponentId)) : null,
                    userId), cancellationToken);

                // 'add' returns here with the new header's ID and name; the other actions fall
                // through to the shared reply below.
                return JsonSerializer.Serialize(new { status = "added", id = created.Id, name = created.Name }, McpToolHelper.JsonOptions);
            }

            case "update":
                // Update sends name and schemaType as required text, and the remaining optional
                // fields as given, null included.
                await mediator.Send(new UpdateResponseHeaderCommand(
                    projectPublicId, specGuid,
                    Required(endpointId, nameof(endpointId), action),
                    Required(responseId, nameof(responseId), action),
                    Required(responseHeaderId, nameof(responseHeaderId), action),
                    RequiredText(name, nameof(name), action),
                    RequiredText(schemaType, nameof(schemaType), action),
                    required, description, schemaFormat, example, userId), cancellationToken);
                break;

            case "delete":
                // Delete needs the full chain of endpoint, response and header IDs, like update.
                await mediator.Send(new DeleteResponseHeaderCommand(
                    projectPublicId, specGuid,
                    Required(endpointId, nameof(endpointId), action),
                    Required(responseId, nameof(responseId), action),
                    Required(responseHeaderId, nameof(responseHeaderId), action), userId), cancellationToken);
                break;

            case "link":
                // Link needs only the header and component IDs; endpointId and responseId are not
                // read for this action.
                await mediator.Send(new LinkResponseHeaderCommand(
                    projectPublicId, specGuid,
                    Required(responseHeaderId, nameof(responseHeaderId), action),
                    Required(headerComponentId, nameof(headerComponentId), action), userId), cancellationToken);
                break;

            case "unlink":
                // Unlink needs only the header ID; per the tool's text, the current values stay
                // inline.
                await mediator.Send(new UnlinkResponseHeaderCommand(
                    projectPublicId, specGuid,
                    Required(responseHeaderId, nameof(responseHeaderId), action), userId), cancellationToken);
                break;

            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'add', 'update', 'delete', 'link' or 'unlink'.");
        }

        // Reached only for update, delete, link and unlink, so the '_' arm maps to 'unlinked'.
        // responseHeaderId is echoed as the caller's raw string, which Required has already
        // checked for these actions.
        return JsonSerializer.Serialize(
            new { status = action.ToLowerInvariant() switch
            {
                "update" => "updated",
                "delete" => "deleted",
                "link" => "linked",
                _ => "unlinked",
            }, responseHeaderId },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Null, empty or whitespace-only input throws a message naming the parameter and action; any
    /// other value goes through ParseGuid.
    /// </summary>
    private static Guid Required(string? value, string paramName, string action) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new McpContextException($"{paramName} is required for action '{action}'.")
            : McpToolHelper.ParseGuid(value, paramName);

    /// <summary>
    /// Same presence check as Required, but the value is returned untouched, without trimming or
    /// parsing.
    /// </summary>
    private static string RequiredText(string? value, string paramName, string action) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new McpContextException($"{paramName} is required for action '{action}'.")
            : value;

    /// <summary>
    /// Create-only tool, so there is no row version; contentType defaults to application/json when
    /// omitted.
    /// </summary>
    [McpServerTool(Name = "add_response")]
    [RequireMcpPermission("specs:write")]
    [Description("Add a response to an endpoint with status code, description, and optional schema. Provide either schemaJson (inline) or schemaId (reference), not both. Requires project context.")]
    public static async Task<string> AddResponse(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("HTTP status code (e.g., 200, 201, 400, 404, 500)")] int statusCode,
        [Description("Description of the response")] string? description = null,
        [Description("Response content type (default 'application/json')")] string contentType = "application/json",
        [Description("Inline JSON Schema definition for the response body")] string? schemaJson = null,
        [Description("Example response body")] string? example = null,
        [Description("Public ID (GUID) of an existing schema to reference (alternative to schemaJson)")] string? schemaId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var schemaGuid = schemaId != null ? McpToolHelper.ParseGuid(schemaId, nameof(schemaId)) : (Guid?)null;

        // Two command arguments are fixed to null here, so this tool never sets them; the schema
        // ID is sent as parsed or null.
        var result = await mediator.Send(new AddResponseCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, statusCode, description,
            contentType, schemaJson, example, null, schemaGuid, null, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "created", response = result }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Rewrites a whole response, carrying its stored headers, fixture fields and component link so
    /// the rewrite does not drop them.
    /// </summary>
    [McpServerTool(Name = "update_response")]
    [RequireMcpPermission("specs:write")]
    [Description("Update an existing response on an endpoint (status code, description, content type, schema, example). Response headers and a fixture-backed example reference are always preserved as-is; the response component link is preserved unless responseComponentId names a different one or detachResponseComponent is true. Requires the response's rowVersion for optimistic concurrency control. Requires project context.")]
    public static async Task<string> UpdateResponse(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Public ID (GUID) of the response to update")] string responseId,
        [Description("HTTP status code (e.g., 200, 201, 400, 404, 500)")] int statusCode,
        [Description("Base64-encoded row version of the response (for concurrency control)")] string rowVersion,
        [Description("Description of the response")] string? description = null,
        [Description("Response content type (default 'application/json')")] string contentType = "application/json",
        [Description("Inline JSON Schema definition for the response body")] string? schemaJson = null,
        [Description("Example response body")] string? example = null,
        [Description("Public ID (GUID) of an existing schema to reference (alternative to schemaJson)")] string? schemaId = null,
        [Description("Public ID (GUID) of a reusable response component to link. Omit to keep whatever component the response is currently linked to.")] string? responseComponentId = null,
        [Description("Set true to remove the response component link, so the response's own schemaId/schemaJson takes effect in the exported spec. Cannot be combined with responseComponentId.")] bool detachResponseComponent = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // The flag check comes before the user ID and GUID parsing, matching SetRequestBody.
        session.RequireProjectContext();

        // See SetRequestBody: omit cannot mean detach, or every whole-response rewrite silently
        // drops the component link and the export reverts to the local schema.
        if (detachResponseComponent && responseComponentId != null)
            throw new McpContextException("Pass either responseComponentId or detachResponseComponent, not both.");

        var userId = currentUser.GetRequiredUserId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var responseGuid = McpToolHelper.ParseGuid(responseId, nameof(responseId));
        var schemaGuid = schemaId != null ? McpToolHelper.ParseGuid(schemaId, nameof(schemaId)) : (Guid?)null;
        // A malformed row version throws a FormatException here, before the read below is sent.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        // When the endpoint or the response ID is not found, existing is null, and headers,
        // component link and fixture fields all go to the command as null.
        var existing = await GetResponseAsync(mediator, session.ProjectPublicId!.Value, specGuid, endpointGuid, responseGuid, userId, cancellationToken);

        // Same three-way choice as in SetRequestBody: detach gives null, an explicit ID wins,
        // otherwise the stored link is kept.
        var componentId = detachResponseComponent
            ? null
            : responseComponentId != null
                ? McpToolHelper.ParseGuid(responseComponentId, nameof(responseComponentId))
                : existing?.ResponseComponentId;

        // Headers are passed back from the read so the caller cannot change them here;
        // manage_response_header is the tool for that.
        var result = await mediator.Send<ConcurrencyResult>(new UpdateResponseCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, responseGuid, statusCode, description,
            contentType, schemaJson, example, existing?.Headers, schemaGuid, userId, rowVersionBytes, componentId,
            existing?.ExampleFixtureName, existing?.ExampleFixturePipe), cancellationToken);

        // The returned row version is the one the next update_response call must pass.
        return JsonSerializer.Serialize(new { status = "updated", id = responseGuid, rowVersion = Convert.ToBase64String(result.RowVersion) }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Like delete_parameter, deletion takes no row version and echoes the parsed response ID.
    /// </summary>
    [McpServerTool(Name = "delete_response")]
    [RequireMcpPermission("specs:delete")]
    [Description("Delete a response from an endpoint. Requires project context.")]
    public static async Task<string> DeleteResponse(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Public ID (GUID) of the response to delete")] string responseId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var responseGuid = McpToolHelper.ParseGuid(responseId, nameof(responseId));

        await mediator.Send(new DeleteResponseCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, responseGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", id = responseGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads the whole endpoint and picks the response whose public ID matches; null when either
    /// the endpoint or the response is absent.
    /// </summary>
    private static async Task<Modules.ApiDesign.Contracts.Dtos.ResponseDto?> GetResponseAsync(
        IMediator mediator, Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, Guid responsePublicId, long userId, CancellationToken cancellationToken)
    {
        var endpoint = await mediator.Send(
            new GetEndpointByIdQuery(projectPublicId, specPublicId, endpointPublicId, userId), cancellationToken);
        return endpoint?.Responses.FirstOrDefault(r => r.Id == responsePublicId);
    }

    /// <summary>
    /// Accepts the scheme by ID or by component name; a name is resolved to exactly one component
    /// ID before the command is sent.
    /// </summary>
    [McpServerTool(Name = "add_security_scheme")]
    [RequireMcpPermission("specs:write")]
    [Description("Assign a security scheme to an endpoint. The security scheme must already exist as a component in the spec. Pass either securitySchemeId or securitySchemeName (the OpenAPI component name, e.g. 'bearerAuth'). Requires project context.")]
    public static async Task<string> AddSecurityScheme(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Public ID (GUID) of the security scheme component to assign — alternative to securitySchemeName")] string? securitySchemeId = null,
        [Description("Name of the security scheme component (e.g. 'bearerAuth') — alternative to securitySchemeId")] string? securitySchemeName = null,
        [Description("Comma-separated OAuth scopes (e.g., 'read:users,write:users')")] string? scopes = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        // Omitted scopes stay null; an empty string becomes an empty array because blank entries
        // are dropped.
        var scopesArray = scopes?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var haveId = !string.IsNullOrWhiteSpace(securitySchemeId);
        var haveName = !string.IsNullOrWhiteSpace(securitySchemeName);
        // One comparison covers both faults: neither value given (false == false) and both given
        // (true == true).
        if (haveId == haveName)
            throw new McpContextException("Pass exactly one of securitySchemeId or securitySchemeName.");

        Guid schemeGuid;
        if (haveId)
        {
            // The null-forgiving operator is backed by haveId, which has just ruled out a null or
            // blank value.
            schemeGuid = McpToolHelper.ParseGuid(securitySchemeId!, nameof(securitySchemeId));
        }
        else
        {
            // Resolve the name against the components of this spec across all versions. Two
            // versions can each declare a scheme with the same name, so multiple matches are
            // refused, never guessed.
            var components = await mediator.Send(new GetSecuritySchemeComponentsQuery(
                orgId, session.ProjectPublicId!.Value, specGuid, null, userId), cancellationToken);

            // The name is trimmed and matched case-insensitively: ' BearerAuth ' matches a
            // component named 'bearerAuth'.
            var candidates = components.Items
                .Where(c => string.Equals(c.Name, securitySchemeName!.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();

            // One match is used directly; with components 'apiKey', 'bearerAuth' in v1 and
            // 'bearerAuth' in v2, asking for 'bearerAuth' finds two and is refused.
            switch (candidates.Count)
            {
                case 1:
                    schemeGuid = candidates[0].Id;
                    break;

                // The available names are de-duplicated and sorted, so a name declared in several
                // versions appears once; with no components at all the list reads 'none'.
                case 0:
                    throw new McpContextException(
                        $"No security scheme component named '{securitySchemeName}' in this spec. " +
                        $"Available: {(components.Items.Count == 0 ? "none" : string.Join(", ", components.Items.Select(c => c.Name).Distinct().Order()))}.");

                // Each candidate is listed with its ID so the caller can retry with
                // securitySchemeId.
                default:
                    throw new McpContextException(
                        $"Security scheme name '{securitySchemeName}' is ambiguous across spec versions — " +
                        $"pass securitySchemeId to disambiguate. Candidates: " +
                        string.Join("; ", candidates.Select(c => $"{c.Name} ({c.Id})")) + ".");
            }
        }

        // scopesArray may be null or empty and is passed through as is.
        var result = await mediator.Send(new AddEndpointSecuritySchemeCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, schemeGuid, scopesArray, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "created", securityScheme = result }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Takes the assignment's own ID, not the component's, since one component may be assigned to
    /// several endpoints.
    /// </summary>
    [McpServerTool(Name = "remove_endpoint_security_scheme")]
    [RequireMcpPermission("specs:write")]
    [Description("Remove a security scheme assignment from an endpoint. The securitySchemeAssignmentId is the assignment's own public ID (from get_endpoint), not the security-scheme component ID. Requires project context.")]
    public static async Task<string> RemoveEndpointSecurityScheme(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        [Description("Public ID (GUID) of the endpoint's security scheme assignment to remove (from get_endpoint)")] string securitySchemeAssignmentId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));
        var assignmentGuid = McpToolHelper.ParseGuid(securitySchemeAssignmentId, nameof(securitySchemeAssignmentId));

        await mediator.Send(new RemoveEndpointSecuritySchemeCommand(
            session.ProjectPublicId!.Value, specGuid, endpointGuid, assignmentGuid, userId), cancellationToken);

        // The reply key is securitySchemeId, but its value is the assignment GUID that was
        // removed.
        return JsonSerializer.Serialize(new { status = "removed", securitySchemeId = assignmentGuid }, McpToolHelper.JsonOptions);
    }
}
