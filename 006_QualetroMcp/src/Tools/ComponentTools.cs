/*
 * Exposes reusable OpenAPI components (parameters, responses with their headers, and security
 * schemes) as MCP tools that a client can list, read and change. Each tool first calls Resolve to
 * load the MCP session, require a project context and parse the string IDs into GUIDs. It then
 * sends one or two MediatR queries or commands and returns the outcome as JSON serialized with
 * McpToolHelper.JsonOptions. The list and get tools can send a second query for usage data, and
 * the manage tools branch on a case-insensitive action string. Updates read the current component
 * first, fill every omitted argument from it, and pass the caller's base64 row version along with
 * the command.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.AddResponseComponentHeader;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateParameterComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateResponseComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteParameterComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseComponentHeader;
using Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameterComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseComponentHeader;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponents;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponents;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Holds no fields. Every tool is static and rebuilds the session, user and organization from its
/// arguments on each call, so nothing is shared between calls except what McpSessionStore keeps.
/// </summary>
[McpServerToolType]
public class ComponentTools
{
    // ── Parameter components ──────────────────────────────────────

    /// <summary>List the reusable parameter components of a spec version.</summary>
    [McpServerTool(Name = "list_parameter_components")]
    [Description("List the reusable parameter components of a spec version. Set includeUsageCounts to see how often each one is referenced. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListParameterComponents(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter by a specific version")] string? versionId = null,
        [Description("Also return how often each component is referenced (default false)")] bool includeUsageCounts = false,
        CancellationToken cancellationToken = default)
    {
        // versionId may be null here. In that case versionGuid stays null and is handed as null to
        // both the listing query and the usage-count query.
        var (session, userId, orgId, specGuid, versionGuid) = Resolve(server, sessionStore, currentUser, specId, versionId);

        // Supplies Items and TotalCount for the output. session.ProjectPublicId is dereferenced
        // with ! because Resolve has already run RequireProjectContext.
        var result = await mediator.Send(
            new GetParameterComponentsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        // Stays null unless includeUsageCounts is true, so a default call costs one query. The
        // anonymous result still has a usageCounts member, left null.
        object? usageCounts = null;
        if (includeUsageCounts)
        {
            // Uses the same organization, project, spec and version as the listing, so the counts
            // cover the same set of components.
            usageCounts = await mediator.Send(
                new GetParameterComponentUsageCountsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);
        }

        // The anonymous member names become the JSON keys, shaped by the naming policy in
        // McpToolHelper.JsonOptions. Renaming them changes what clients of this tool read.
        return JsonSerializer.Serialize(new { result.Items, result.TotalCount, usageCounts }, McpToolHelper.JsonOptions);
    }

    /// <summary>Get one reusable parameter component with its schema details.</summary>
    [McpServerTool(Name = "get_parameter_component")]
    [Description("Get one reusable parameter component with its schema details and rowVersion. Set includeUsage to also list the endpoints referencing it — do that before deleting one. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetParameterComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the parameter component")] string componentId,
        [Description("Also list what references this component (default false)")] bool includeUsage = false,
        CancellationToken cancellationToken = default)
    {
        // Passes null for versionId because the by-ID lookups take no version. The organization ID
        // is discarded since these two queries don't take it either.
        var (session, userId, _, specGuid, _) = Resolve(server, sessionStore, currentUser, specId, null);
        // Parsed here rather than in Resolve because the component ID is specific to this tool. An
        // unparsable value fails before any query is sent.
        var componentGuid = McpToolHelper.ParseGuid(componentId, nameof(componentId));

        // The component lookup always runs, and it runs before the optional usage lookup.
        var component = await mediator.Send(
            new GetParameterComponentByIdQuery(session.ProjectPublicId!.Value, specGuid, componentGuid, userId), cancellationToken);

        object? usage = null;
        if (includeUsage)
        {
            // Sent only when includeUsage is true. The delete branch of ManageParameterComponent
            // performs no such lookup itself, which is why the tool description asks callers to
            // check usage first.
            usage = await mediator.Send(
                new GetParameterComponentUsageQuery(session.ProjectPublicId!.Value, specGuid, componentGuid, userId, null), cancellationToken);
        }

        // Output is { component, usage }, with usage left null unless it was requested.
        return JsonSerializer.Serialize(new { component, usage }, McpToolHelper.JsonOptions);
    }

    /// <summary>Create, update or delete a reusable parameter component.</summary>
    [McpServerTool(Name = "manage_parameter_component")]
    [Description("Create, update or delete a reusable parameter component (OpenAPI components/parameters). 'create' and 'update' need name, location and schemaType; 'update' additionally needs componentId and rowVersion and REPLACES the component — fields you omit are carried over from the current state, so you can change one field alone. 'delete' needs componentId; check get_parameter_component with includeUsage first. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageParameterComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the component — required for 'update' and 'delete'")] string? componentId = null,
        [Description("Base64-encoded row version — required for 'update'")] string? rowVersion = null,
        [Description("Parameter name (e.g. 'pageSize') — required for 'create'")] string? name = null,
        [Description("Where it goes: 'path', 'query', 'header' or 'cookie' — required for 'create'")] string? location = null,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array' or 'object' — required for 'create'")] string? schemaType = null,
        [Description("Whether the parameter is required. Defaults to false on create, unchanged on update.")] bool? required = null,
        [Description("Optional description")] string? description = null,
        [Description("Optional schema format (e.g. 'date-time')")] string? schemaFormat = null,
        [Description("Optional example value")] string? example = null,
        [Description("Optional default value")] string? defaultValue = null,
        [Description("Mark the parameter as deprecated. Defaults to false on create, unchanged on update.")] bool? isDeprecated = null,
        CancellationToken cancellationToken = default)
    {
        // versionId is a non-nullable argument here, so after Resolve versionGuid holds a value.
        // Each branch unwraps it with versionGuid!.Value.
        var (session, userId, orgId, specGuid, versionGuid) = Resolve(server, sessionStore, currentUser, specId, versionId);
        // Read once so all three branches send the same project ID.
        var projectId = session.ProjectPublicId!.Value;

        // ToLowerInvariant makes the action case-insensitive: 'Create' and 'CREATE' both reach the
        // create branch. Error messages still quote the action as the caller typed it.
        switch (action.ToLowerInvariant())
        {
            case "create":
                // Arguments are evaluated left to right, so when both name and location are
                // missing, the error names name. required and isDeprecated become false when null.
                // The null after schemaFormat sits in the slot where the update passes
                // current.SchemaId, so a create sends no schema ID.
                var created = await mediator.Send(new CreateParameterComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value,
                    RequiredText(name, nameof(name), action),
                    RequiredText(location, nameof(location), action),
                    RequiredText(schemaType, nameof(schemaType), action),
                    required ?? false, description, schemaFormat, null,
                    example, defaultValue, isDeprecated ?? false, userId), cancellationToken);
                // Returns the new row version so the caller can follow up with an update without
                // calling get_parameter_component first.
                return JsonSerializer.Serialize(new { status = "created", id = created.Id, name = created.Name, rowVersion = created.RowVersion }, McpToolHelper.JsonOptions);

            case "update":
                // componentId is checked before the lookup. rowVersion is checked only while the
                // update command's arguments are built, so a missing rowVersion is reported after
                // the lookup has already run.
                var componentGuid = RequiredGuid(componentId, nameof(componentId), action);
                // Update replaces the component — carry over what the caller did not pass.
                var current = await mediator.Send(
                    new GetParameterComponentByIdQuery(projectId, specGuid, componentGuid, userId), cancellationToken);

                // Each ?? keeps the stored value when the argument is null. For example, an update
                // passing only required=true sends the stored name, location and schemaType
                // unchanged. A field cannot be cleared to null this way, and an empty string is
                // sent as an empty string. SchemaId always comes from current because the tool has
                // no argument for it. Convert.FromBase64String throws FormatException on text that
                // is not valid base64, before the command is sent.
                var updated = await mediator.Send(new UpdateParameterComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value, componentGuid,
                    name ?? current.Name,
                    location ?? current.Location,
                    schemaType ?? current.SchemaType,
                    required ?? current.Required, description ?? current.Description, schemaFormat ?? current.SchemaFormat,
                    current.SchemaId, example ?? current.Example, defaultValue ?? current.DefaultValue,
                    isDeprecated ?? current.IsDeprecated, userId,
                    Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action))), cancellationToken);
                // Returns the row version from the update result, which a caller chaining further
                // updates passes next time.
                return JsonSerializer.Serialize(new { status = "updated", id = updated.Id, rowVersion = updated.RowVersion }, McpToolHelper.JsonOptions);

            case "delete":
                // Only componentId is checked. name, location and the other fields are ignored,
                // and no usage check is made first.
                await mediator.Send(new DeleteParameterComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value,
                    RequiredGuid(componentId, nameof(componentId), action), userId), cancellationToken);
                // Echoes componentId exactly as the caller wrote it, not the parsed GUID.
                return JsonSerializer.Serialize(new { status = "deleted", id = componentId }, McpToolHelper.JsonOptions);

            default:
                // Reached only after Resolve has run, so a bad specId or a missing project context
                // is reported ahead of an unknown action.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    // ── Response components ───────────────────────────────────────

    /// <summary>List the reusable response components of a spec version.</summary>
    [McpServerTool(Name = "list_response_components")]
    [Description("List the reusable response components of a spec version. Set includeUsageCounts to see how often each one is referenced. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListResponseComponents(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter by a specific version")] string? versionId = null,
        [Description("Also return how often each component is referenced (default false)")] bool includeUsageCounts = false,
        CancellationToken cancellationToken = default)
    {
        // Same flow as ListParameterComponents, using the response-component queries.
        var (session, userId, orgId, specGuid, versionGuid) = Resolve(server, sessionStore, currentUser, specId, versionId);

        // Forwards the optional version GUID unchanged, null included.
        var result = await mediator.Send(
            new GetResponseComponentsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        object? usageCounts = null;
        // Skipping the counts avoids the second query, and usageCounts stays null.
        if (includeUsageCounts)
        {
            usageCounts = await mediator.Send(
                new GetResponseComponentUsageCountsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);
        }

        // Same output shape as the parameter list, so clients can read both alike.
        return JsonSerializer.Serialize(new { result.Items, result.TotalCount, usageCounts }, McpToolHelper.JsonOptions);
    }

    /// <summary>Get one reusable response component with its schema and headers.</summary>
    [McpServerTool(Name = "get_response_component")]
    [Description("Get one reusable response component with its schema, headers and rowVersion. Set includeUsage to also list what references it. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetResponseComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the response component")] string componentId,
        [Description("Also list what references this component (default false)")] bool includeUsage = false,
        CancellationToken cancellationToken = default)
    {
        // As with parameters, the by-ID queries need neither a version nor the organization ID, so
        // both are discarded.
        var (session, userId, _, specGuid, _) = Resolve(server, sessionStore, currentUser, specId, null);
        // An unparsable componentId fails here, before any query is sent.
        var componentGuid = McpToolHelper.ParseGuid(componentId, nameof(componentId));

        var component = await mediator.Send(
            new GetResponseComponentByIdQuery(session.ProjectPublicId!.Value, specGuid, componentGuid, userId), cancellationToken);

        // Stays null unless includeUsage is true.
        object? usage = null;
        if (includeUsage)
        {
            // The delete branch of ManageResponseComponent does no usage lookup of its own, so
            // this is where callers see references before deleting.
            usage = await mediator.Send(
                new GetResponseComponentUsageQuery(session.ProjectPublicId!.Value, specGuid, componentGuid, userId, null), cancellationToken);
        }

        return JsonSerializer.Serialize(new { component, usage }, McpToolHelper.JsonOptions);
    }

    /// <summary>Create, update or delete a reusable response component.</summary>
    [McpServerTool(Name = "manage_response_component")]
    [Description("Create, update or delete a reusable response component (OpenAPI components/responses). 'create' needs name and contentType; 'update' needs componentId and rowVersion and REPLACES the component — omitted fields are carried over from the current state. 'delete' needs componentId; check get_response_component with includeUsage first. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageResponseComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the component — required for 'update' and 'delete'")] string? componentId = null,
        [Description("Base64-encoded row version — required for 'update'")] string? rowVersion = null,
        [Description("Component name (e.g. 'NotFoundError') — required for 'create'")] string? name = null,
        [Description("Content type (e.g. 'application/json') — required for 'create'")] string? contentType = null,
        [Description("Optional description")] string? description = null,
        [Description("Optional inline JSON schema for the body")] string? schemaJson = null,
        [Description("Optional example value")] string? example = null,
        [Description("Mark the component as deprecated. Defaults to false on create, unchanged on update.")] bool? isDeprecated = null,
        CancellationToken cancellationToken = default)
    {
        // versionId is required here, so versionGuid is non-null and each branch unwraps it with
        // versionGuid!.Value.
        var (session, userId, orgId, specGuid, versionGuid) = Resolve(server, sessionStore, currentUser, specId, versionId);
        var projectId = session.ProjectPublicId!.Value;

        // Case-insensitive match, as in ManageParameterComponent.
        switch (action.ToLowerInvariant())
        {
            case "create":
                // Argument order differs from the parameter create: description follows name
                // directly, and userId comes before isDeprecated at the end. The two nulls sit
                // where the update passes current.SchemaId and current.Headers, so a create sends
                // no schema ID and no header list. Headers are changed through
                // ManageResponseComponentHeader.
                var created = await mediator.Send(new CreateResponseComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value,
                    RequiredText(name, nameof(name), action), description,
                    RequiredText(contentType, nameof(contentType), action),
                    schemaJson, null, null, example, userId, isDeprecated ?? false), cancellationToken);
                return JsonSerializer.Serialize(new { status = "created", id = created.Id, name = created.Name, rowVersion = created.RowVersion }, McpToolHelper.JsonOptions);

            case "update":
                // componentId is checked before the lookup, but rowVersion only while the command
                // is built, after the lookup.
                var componentGuid = RequiredGuid(componentId, nameof(componentId), action);
                // Update replaces the component — carry over what the caller did not pass.
                var current = await mediator.Send(
                    new GetResponseComponentByIdQuery(projectId, specGuid, componentGuid, userId), cancellationToken);

                // Headers and SchemaId are copied from current with no argument to change them, so
                // an update sends the header list exactly as it was read. Every other field falls
                // back to the stored value when null, so a null can't clear it.
                var updated = await mediator.Send(new UpdateResponseComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value, componentGuid,
                    name ?? current.Name, description ?? current.Description,
                    contentType ?? current.ContentType, schemaJson ?? current.SchemaJson,
                    current.SchemaId, current.Headers, example ?? current.Example,
                    userId, Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action)),
                    isDeprecated ?? current.IsDeprecated), cancellationToken);
                // Unlike the parameter and security scheme updates, this one encodes
                // updated.RowVersion to base64 here. It also returns componentGuid rather than an
                // ID taken from the result.
                return JsonSerializer.Serialize(new { status = "updated", id = componentGuid, rowVersion = Convert.ToBase64String(updated.RowVersion) }, McpToolHelper.JsonOptions);

            case "delete":
                // Only componentId is checked, and no usage lookup is made before the delete.
                await mediator.Send(new DeleteResponseComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value,
                    RequiredGuid(componentId, nameof(componentId), action), userId), cancellationToken);
                // Echoes componentId as the caller wrote it.
                return JsonSerializer.Serialize(new { status = "deleted", id = componentId }, McpToolHelper.JsonOptions);

            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>Manage the headers a reusable response component declares.</summary>
    [McpServerTool(Name = "manage_response_component_header")]
    [Description("Manage the headers a reusable response component declares. Actions: 'add', 'update', 'delete'. 'add' and 'update' need name and schemaType; 'update' and 'delete' need responseHeaderId. For the headers of an endpoint's own response, use manage_response_header instead. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageResponseComponentHeader(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the response component")] string componentId,
        [Description("What to do: 'add', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the header — required for 'update' and 'delete'")] string? responseHeaderId = null,
        [Description("Header name (e.g. 'X-Rate-Limit') — required for 'add' and 'update'")] string? name = null,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array' or 'object' — required for 'add' and 'update'")] string? schemaType = null,
        [Description("Whether the header is always present (default false)")] bool required = false,
        [Description("Optional description")] string? description = null,
        [Description("Optional schema format")] string? schemaFormat = null,
        [Description("Optional example value")] string? example = null,
        CancellationToken cancellationToken = default)
    {
        // No version is resolved because the header commands address the component directly and
        // take no version GUID.
        var (session, userId, orgId, specGuid, _) = Resolve(server, sessionStore, currentUser, specId, null);
        var projectId = session.ProjectPublicId!.Value;
        // Parsed before the switch, so an unparsable componentId fails even when the action itself
        // is invalid.
        var componentGuid = McpToolHelper.ParseGuid(componentId, nameof(componentId));

        switch (action.ToLowerInvariant())
        {
            case "add":
                // required is a plain bool defaulting to false, so an add without it sends
                // required=false.
                var added = await mediator.Send(new AddResponseComponentHeaderCommand(
                    orgId, projectId, specGuid, componentGuid,
                    RequiredText(name, nameof(name), action),
                    RequiredText(schemaType, nameof(schemaType), action),
                    required, description, schemaFormat, example, null, userId), cancellationToken);
                // Returns no row version, since none of the header commands here take one.
                return JsonSerializer.Serialize(new { status = "added", id = added.Id, name = added.Name }, McpToolHelper.JsonOptions);

            case "update":
                // Unlike the component updates, nothing is read first. name and schemaType must be
                // given again, description, schemaFormat and example are sent exactly as passed
                // (null included), and required falls back to false when omitted. An update that
                // leaves out optional fields therefore sends null or false for them.
                await mediator.Send(new UpdateResponseComponentHeaderCommand(
                    orgId, projectId, specGuid, componentGuid,
                    RequiredGuid(responseHeaderId, nameof(responseHeaderId), action),
                    RequiredText(name, nameof(name), action),
                    RequiredText(schemaType, nameof(schemaType), action),
                    required, description, schemaFormat, example, userId), cancellationToken);
                // The command's result is not read. The response echoes responseHeaderId as the
                // caller wrote it.
                return JsonSerializer.Serialize(new { status = "updated", id = responseHeaderId }, McpToolHelper.JsonOptions);

            case "delete":
                // Only responseHeaderId is checked; name, schemaType and the other fields are
                // ignored.
                await mediator.Send(new DeleteResponseComponentHeaderCommand(
                    orgId, projectId, specGuid, componentGuid,
                    RequiredGuid(responseHeaderId, nameof(responseHeaderId), action), userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", id = responseHeaderId }, McpToolHelper.JsonOptions);

            default:
                // This tool's action set is 'add', 'update' and 'delete'; 'create' falls through
                // to this error.
                throw new McpContextException($"Invalid action '{action}'. Use 'add', 'update' or 'delete'.");
        }
    }

    // ── Security scheme components ────────────────────────────────

    /// <summary>List the security schemes a spec version defines.</summary>
    [McpServerTool(Name = "list_security_scheme_components")]
    [Description("List the security schemes a spec version defines (OpenAPI components/securitySchemes). Set includeUsageCounts to see how often each is referenced. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListSecuritySchemeComponents(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter by a specific version")] string? versionId = null,
        [Description("Also return how often each scheme is referenced (default false)")] bool includeUsageCounts = false,
        CancellationToken cancellationToken = default)
    {
        // Same flow as the other list tools, using the security-scheme queries.
        var (session, userId, orgId, specGuid, versionGuid) = Resolve(server, sessionStore, currentUser, specId, versionId);

        var result = await mediator.Send(
            new GetSecuritySchemeComponentsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        // Stays null unless includeUsageCounts is true.
        object? usageCounts = null;
        if (includeUsageCounts)
        {
            usageCounts = await mediator.Send(
                new GetSecuritySchemeComponentUsageCountsQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);
        }

        // Same output shape as the other list tools.
        return JsonSerializer.Serialize(new { result.Items, result.TotalCount, usageCounts }, McpToolHelper.JsonOptions);
    }

    /// <summary>Get one security scheme with its type-specific settings.</summary>
    [McpServerTool(Name = "get_security_scheme_component")]
    [Description("Get one security scheme with its type-specific settings and rowVersion. Set includeUsage to also list the endpoints requiring it. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetSecuritySchemeComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the security scheme component")] string componentId,
        [Description("Also list what references this scheme (default false)")] bool includeUsage = false,
        CancellationToken cancellationToken = default)
    {
        // Unlike the parameter and response lookups, the security-scheme by-ID and usage queries
        // take the organization ID, so it is kept from Resolve.
        var (session, userId, orgId, specGuid, _) = Resolve(server, sessionStore, currentUser, specId, null);
        // An unparsable componentId fails here, before any query is sent.
        var componentGuid = McpToolHelper.ParseGuid(componentId, nameof(componentId));

        var component = await mediator.Send(
            new GetSecuritySchemeComponentByIdQuery(orgId, session.ProjectPublicId!.Value, specGuid, componentGuid, userId), cancellationToken);

        object? usage = null;
        if (includeUsage)
        {
            // Sent only when includeUsage is true, and scoped to the same organization, project
            // and spec as the lookup.
            usage = await mediator.Send(
                new GetSecuritySchemeComponentUsageQuery(orgId, session.ProjectPublicId!.Value, specGuid, componentGuid, userId, null), cancellationToken);
        }

        return JsonSerializer.Serialize(new { component, usage }, McpToolHelper.JsonOptions);
    }

    /// <summary>Create, update or delete a security scheme component.</summary>
    [McpServerTool(Name = "manage_security_scheme_component")]
    [Description("Create, update or delete a security scheme (OpenAPI components/securitySchemes). 'create' and 'update' need name and type ('apiKey', 'http', 'oauth2' or 'openIdConnect'); which of the other fields matter depends on the type: 'http' uses scheme and bearerFormat, 'apiKey' uses apiKeyName and apiKeyLocation, 'openIdConnect' uses openIdConnectUrl, 'oauth2' uses flowsJson. 'update' needs componentId and REPLACES the scheme — omitted fields are carried over. Use add_security_scheme to attach one to an endpoint. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageSecuritySchemeComponent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the scheme — required for 'update' and 'delete'")] string? componentId = null,
        [Description("Base64-encoded row version — required for 'update'")] string? rowVersion = null,
        [Description("Scheme name as referenced in the spec (e.g. 'bearerAuth') — required for 'create'")] string? name = null,
        [Description("Type: 'apiKey', 'http', 'oauth2' or 'openIdConnect' — required for 'create'")] string? type = null,
        [Description("Optional description")] string? description = null,
        [Description("For type 'http': the HTTP scheme, e.g. 'bearer' or 'basic'")] string? scheme = null,
        [Description("For type 'http' with bearer: the token format, e.g. 'JWT'")] string? bearerFormat = null,
        [Description("For type 'apiKey': the name of the key parameter")] string? apiKeyName = null,
        [Description("For type 'apiKey': where the key goes — 'header', 'query' or 'cookie'")] string? apiKeyLocation = null,
        [Description("For type 'openIdConnect': the discovery URL")] string? openIdConnectUrl = null,
        [Description("For type 'oauth2': the flows object as JSON")] string? flowsJson = null,
        CancellationToken cancellationToken = default)
    {
        // versionId is required, so each branch can unwrap versionGuid!.Value.
        var (session, userId, orgId, specGuid, versionGuid) = Resolve(server, sessionStore, currentUser, specId, versionId);
        var projectId = session.ProjectPublicId!.Value;

        // Case-insensitive match; error messages quote the action as typed.
        switch (action.ToLowerInvariant())
        {
            case "create":
                // Takes no isDeprecated argument. Every type-specific field is forwarded whatever
                // the type is, and this method does not check which fields fit the given type.
                var created = await mediator.Send(new CreateSecuritySchemeComponentCommand(
                    orgId, projectId, specGuid, versionGuid!.Value,
                    RequiredText(name, nameof(name), action),
                    RequiredText(type, nameof(type), action),
                    description, scheme, bearerFormat, apiKeyName, apiKeyLocation,
                    openIdConnectUrl, flowsJson, userId), cancellationToken);
                // Returns the new row version for a following update.
                return JsonSerializer.Serialize(new { status = "created", id = created.Id, name = created.Name, rowVersion = created.RowVersion }, McpToolHelper.JsonOptions);

            case "update":
                // componentId is checked before the lookup, and rowVersion only afterwards, while
                // the command is built.
                var componentGuid = RequiredGuid(componentId, nameof(componentId), action);
                // Update replaces the scheme — carry over what the caller did not pass.
                var current = await mediator.Send(
                    new GetSecuritySchemeComponentByIdQuery(orgId, projectId, specGuid, componentGuid, userId), cancellationToken);

                // Puts componentGuid before versionGuid, the reverse of the parameter and response
                // update commands. Both are Guid, so a swap would still compile. Since every field
                // falls back to the stored value, switching type from 'http' to 'apiKey' keeps the
                // stored scheme and bearerFormat unless new values are passed.
                var updated = await mediator.Send(new UpdateSecuritySchemeComponentCommand(
                    orgId, projectId, specGuid, componentGuid, versionGuid!.Value,
                    name ?? current.Name, type ?? current.Type, description ?? current.Description,
                    scheme ?? current.Scheme, bearerFormat ?? current.BearerFormat,
                    apiKeyName ?? current.ApiKeyName, apiKeyLocation ?? current.ApiKeyLocation,
                    openIdConnectUrl ?? current.OpenIdConnectUrl, flowsJson ?? current.FlowsJson,
                    userId, Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action))), cancellationToken);
                // Returns the row version from the update result for the next change.
                return JsonSerializer.Serialize(new { status = "updated", id = updated.Id, rowVersion = updated.RowVersion }, McpToolHelper.JsonOptions);

            case "delete":
                // The delete command also takes componentGuid before versionGuid. Only componentId
                // is checked.
                await mediator.Send(new DeleteSecuritySchemeComponentCommand(
                    orgId, projectId, specGuid,
                    RequiredGuid(componentId, nameof(componentId), action), versionGuid!.Value, userId), cancellationToken);
                // Echoes componentId as the caller wrote it.
                return JsonSerializer.Serialize(new { status = "deleted", id = componentId }, McpToolHelper.JsonOptions);

            default:
                // Reached only after Resolve has succeeded.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    // ── shared helpers ───────────────────────────────────────────

    private static (McpSessionContext Session, long UserId, long OrgId, Guid SpecGuid, Guid? VersionGuid) Resolve(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        string specId, string? versionId)
    {
        // Every tool calls this first. RequireProjectContext runs before any caller reads
        // session.ProjectPublicId!.Value.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // Tuple items are evaluated in order: user ID, then organization, then the spec and
        // version GUIDs, so a missing user is reported before a bad specId. The session's
        // OrganizationId wins, and the current user's organization is read only when the session
        // has none. A null versionId yields a null VersionGuid instead of an error, while an empty
        // string is still handed to ParseGuid.
        return (
            session,
            currentUser.GetRequiredUserId(),
            session.OrganizationId ?? currentUser.GetRequiredOrganizationId(),
            McpToolHelper.ParseGuid(specId, nameof(specId)),
            versionId is null ? null : McpToolHelper.ParseGuid(versionId, nameof(versionId)));
    }

    /// <summary>
    /// Null, empty or whitespace-only input throws McpContextException naming the parameter and the
    /// action as typed. For example, RequiredGuid(" ", "componentId", "delete") throws "componentId
    /// is required for action 'delete'." Any other text goes to McpToolHelper.ParseGuid.
    /// </summary>
    private static Guid RequiredGuid(string? value, string paramName, string action)
        => !string.IsNullOrWhiteSpace(value)
            ? McpToolHelper.ParseGuid(value, paramName)
            : throw new McpContextException($"{paramName} is required for action '{action}'.");

    /// <summary>
    /// Returns the value untrimmed, so " pageSize " is passed on with its spaces. Only null, empty
    /// or whitespace-only text is rejected, with the same message form as RequiredGuid.
    /// </summary>
    private static string RequiredText(string? value, string paramName, string action)
        => !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new McpContextException($"{paramName} is required for action '{action}'.");
}
