/*
 * Exposes the request body components of an API specification as five MCP tools: list, get,
 * create, update and delete. Each tool resolves the MCP session, requires project context, reads
 * the current user's ID, parses the string GUID arguments, and sends one or two MediatR queries or
 * commands scoped to the session's project. All but the get tool also resolve an organization ID.
 * Every result is returned as JSON built with the shared McpToolHelper.JsonOptions. The read tools
 * can fold in usage data from a second query, update round-trips a Base64 row version, and delete
 * checks usage before it sends the delete command.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateRequestBodyComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteRequestBodyComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateRequestBodyComponent;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponents;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentUsageCounts;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for managing reusable request body components of an API specification.
/// </summary>
[McpServerToolType]
public class RequestBodyComponentTools
{
    /// <summary>
    /// Lists the components of one specification, optionally narrowed to a version, and can add a
    /// per-component usage count taken from a separate query.
    /// </summary>
    [McpServerTool(Name = "list_request_body_components"), Description("List all reusable request body components (OpenAPI components/requestBodies) of an API specification. Optionally include usage counts showing how many endpoints link each component. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListRequestBodyComponents(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter components by a specific version")] string? versionId = null,
        [Description("Include usage counts per component (default false, slightly slower)")] bool includeUsageCounts = false,
        CancellationToken cancellationToken = default)
    {
        // The session is fetched and project context is required before anything else, because
        // every query below reads session.ProjectPublicId.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        // The session's organization wins; the current user's required organization is only the
        // fallback when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // A null versionId stays null rather than being parsed, so the query receives no version
        // filter.
        Guid? versionGuid = versionId is not null ? McpToolHelper.ParseGuid(versionId, nameof(versionId)) : null;

        // The null-forgiving ProjectPublicId!.Value relies on RequireProjectContext above; a null
        // Nullable<Guid> would make .Value throw InvalidOperationException.
        var components = await mediator.Send(new GetRequestBodyComponentsQuery(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        // The usage-count query runs only on request, so the default path costs a single query.
        if (includeUsageCounts)
        {
            var usage = await mediator.Send(new GetRequestBodyComponentUsageCountsQuery(
                orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);
            // The map is keyed by component ID, so each item below can find its count in one
            // lookup.
            var usageMap = usage.UsageCounts;

            // This shape matches the plain one below plus UsageCount. A component absent from the
            // map gets 0 through GetValueOrDefault: if the map holds only {A: 3}, A reports 3 and
            // B reports 0. TotalCount is the number of items returned here, not a separate server
            // total.
            return JsonSerializer.Serialize(new
            {
                Items = components.Items.Select(c => new
                {
                    c.Id,
                    c.Name,
                    c.Required,
                    c.Description,
                    c.ContentType,
                    c.IsDeprecated,
                    UsageCount = usageMap.GetValueOrDefault(c.Id, 0),
                    c.CreatedAt,
                    c.ModifiedAt
                }),
                TotalCount = components.Items.Count
            }, McpToolHelper.JsonOptions);
        }

        // Same projection as above without UsageCount, so the field is absent from the JSON rather
        // than present as zero.
        return JsonSerializer.Serialize(new
        {
            Items = components.Items.Select(c => new
            {
                c.Id,
                c.Name,
                c.Required,
                c.Description,
                c.ContentType,
                c.IsDeprecated,
                c.CreatedAt,
                c.ModifiedAt
            }),
            TotalCount = components.Items.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Fetches one component by specification and component ID and can attach its usage from a
    /// second query.
    /// </summary>
    [McpServerTool(Name = "get_request_body_component"), Description("Get a request body component including its schema definition (inline schemaJson or a linked schemaId) and its rowVersion for updates. Optionally include usage details showing which endpoints link it. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetRequestBodyComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the request body component")] string requestBodyComponentId,
        [Description("Include usage details showing which endpoints link this component (default false)")] bool includeUsage = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var componentGuid = McpToolHelper.ParseGuid(requestBodyComponentId, nameof(requestBodyComponentId));

        // This query carries the project, specification, component and user IDs but no
        // organization or version ID, unlike the list query.
        var component = await mediator.Send(new GetRequestBodyComponentByIdQuery(
            session.ProjectPublicId!.Value, specGuid, componentGuid, userId), cancellationToken);

        // The usage query also runs only on request, after the component itself has been fetched.
        if (includeUsage)
        {
            var usage = await mediator.Send(new GetRequestBodyComponentUsageQuery(
                session.ProjectPublicId!.Value, specGuid, componentGuid, userId), cancellationToken);

            // With usage, the component is nested under Component beside Usage, so callers receive
            // a different JSON shape than the plain result below, where the component is the
            // top-level object.
            return JsonSerializer.Serialize(new { Component = component, Usage = usage }, McpToolHelper.JsonOptions);
        }

        return JsonSerializer.Serialize(component, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a component in a given specification version and returns the created component under
    /// Action "created".
    /// </summary>
    [McpServerTool(Name = "create_request_body_component"), Description("Create a reusable request body component in an API specification. Endpoints link it via set_request_body. Provide either schemaJson (inline JSON Schema) or schemaId (reference to an existing schema) — schemaId wins if both are given. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> CreateRequestBodyComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version to add the component to")] string versionId,
        [Description("Component name as it appears under components/requestBodies (e.g., 'ChangeCandidate')")] string name,
        [Description("Whether the request body is required (default true)")] bool required = true,
        [Description("Description of the request body component")] string? description = null,
        [Description("Content type (default 'application/json')")] string contentType = "application/json",
        [Description("Inline JSON Schema definition as a string")] string? schemaJson = null,
        [Description("Public ID (GUID) of an existing schema to reference (alternative to schemaJson)")] string? schemaId = null,
        [Description("Example request body")] string? example = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // schemaId is parsed only when supplied; otherwise schemaGuid stays null.
        Guid? schemaGuid = null;
        if (schemaId is not null)
        {
            schemaGuid = McpToolHelper.ParseGuid(schemaId, nameof(schemaId));
        }

        // schemaJson and schemaGuid are both forwarded as given. This method does not choose
        // between them; any choice is left to the command.
        var created = await mediator.Send(new CreateRequestBodyComponentCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid,
            name, required, description, contentType, schemaJson, schemaGuid, example,
            userId), cancellationToken);

        // The Action marker lets a caller tell the create result apart from the update and delete
        // results, which use the same envelope pattern.
        return JsonSerializer.Serialize(new { Action = "created", Component = created }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Replaces a component's fields and passes the caller's row version with the command. Every
    /// optional parameter falls back to its default, so an omitted field is sent as that default
    /// rather than left unchanged.
    /// </summary>
    [McpServerTool(Name = "update_request_body_component"), Description("Update a request body component. This is a full replace: every field not passed is reset, so read the component with get_request_body_component first and send back what should stay. Requires the rowVersion from get_request_body_component for optimistic concurrency control. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> UpdateRequestBodyComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("Public ID (GUID) of the request body component to update")] string requestBodyComponentId,
        [Description("Component name as it appears under components/requestBodies")] string name,
        [Description("Base64-encoded row version from get_request_body_component (for concurrency control)")] string rowVersion,
        [Description("Whether the request body is required (default true)")] bool required = true,
        [Description("Description of the request body component")] string? description = null,
        [Description("Content type (default 'application/json')")] string contentType = "application/json",
        [Description("Inline JSON Schema definition as a string")] string? schemaJson = null,
        [Description("Public ID (GUID) of an existing schema to reference (alternative to schemaJson)")] string? schemaId = null,
        [Description("Example request body")] string? example = null,
        [Description("Whether this component is deprecated (default false)")] bool isDeprecated = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var componentGuid = McpToolHelper.ParseGuid(requestBodyComponentId, nameof(requestBodyComponentId));

        Guid? schemaGuid = null;
        if (schemaId is not null)
        {
            schemaGuid = McpToolHelper.ParseGuid(schemaId, nameof(schemaId));
        }

        // rowVersion is required and must be valid Base64; Convert.FromBase64String throws
        // FormatException otherwise. This happens before the command is sent, so malformed input
        // never reaches it.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        // The decoded row version bytes travel with the command beside the user ID, with
        // isDeprecated passed last.
        var result = await mediator.Send(new UpdateRequestBodyComponentCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, componentGuid,
            name, required, description, contentType, schemaJson, schemaGuid, example,
            userId, rowVersionBytes, isDeprecated), cancellationToken);

        // The new row version is re-encoded as Base64, the same form the rowVersion parameter
        // takes, so it can be fed directly into a following update.
        return JsonSerializer.Serialize(new
        {
            Action = "updated",
            RequestBodyComponentId = componentGuid,
            RowVersion = Convert.ToBase64String(result.RowVersion)
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes a component from a specification version, but first refuses with an explanatory
    /// error if any endpoint still links it.
    /// </summary>
    [McpServerTool(Name = "delete_request_body_component"), Description("Delete a request body component (soft delete). Refuses while endpoints still link the component — detach those first with set_request_body(detachRequestBodyComponent: true). Requires project context.")]
    [RequireMcpPermission("specs:delete")]
    public static async Task<string> DeleteRequestBodyComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("Public ID (GUID) of the request body component to delete")] string requestBodyComponentId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var componentGuid = McpToolHelper.ParseGuid(requestBodyComponentId, nameof(requestBodyComponentId));

        // Check usage first for a helpful error message
        var usage = await mediator.Send(new GetRequestBodyComponentUsageQuery(
            session.ProjectPublicId!.Value, specGuid, componentGuid, userId, versionGuid), cancellationToken);

        // Any positive count aborts the tool before the delete command is sent. This usage query,
        // unlike the one in GetRequestBodyComponent, passes versionGuid as an extra argument.
        if (usage.TotalCount > 0)
        {
            // Each usage is rendered as "METHOD path" and joined with commas. Two links, POST /a
            // and PUT /a, yield "still linked by 2 endpoint(s): POST /a, PUT /a."
            var endpointList = string.Join(", ", usage.Usages.Select(u => $"{u.Method} {u.Path}"));
            throw new McpContextException(
                $"Request body component is still linked by {usage.TotalCount} endpoint(s): {endpointList}. " +
                $"Detach them first with set_request_body(detachRequestBodyComponent: true).");
        }

        // The delete command is reached only when the usage query reported no linking endpoints.
        await mediator.Send(new DeleteRequestBodyComponentCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, componentGuid, userId), cancellationToken);

        // The result echoes the parsed component GUID rather than re-reading anything, since the
        // command's result is not used.
        return JsonSerializer.Serialize(new { Action = "deleted", RequestBodyComponentId = componentGuid }, McpToolHelper.JsonOptions);
    }
}
