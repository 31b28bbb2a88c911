/*
 * Exposes the shared component library as MCP tools. Each public static method resolves the
 * session and tenant through one of three private resolvers, then turns its string arguments into
 * GUIDs or canonical words. It sends one MediatR query or command, or two for reads with usage
 * lists and for updates, and returns a small JSON document. Project-library tools take the project
 * id from the session and need project context, while organization-library tools need only
 * organization context. Updates read the current record, fill omitted fields from it and send the
 * caller's rowVersion. Linking, unlinking and accepting updates work through usage ids returned by
 * list_shared_component_usages.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.ApiDesign.Application.Commands.AcceptSharedComponentUpdate;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgSharedResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgSharedSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSharedResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSharedSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgSharedResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgSharedSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSharedResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSharedSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.ForkOrgResponseToProject;
using Qualetro.Modules.ApiDesign.Application.Commands.ForkOrgSchemaToProject;
using Qualetro.Modules.ApiDesign.Application.Commands.LinkSharedComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteResponseToLibrary;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteSchemaToLibrary;
using Qualetro.Modules.ApiDesign.Application.Commands.UnlinkSharedComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgSharedResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgSharedSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSharedResponse;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSharedSchema;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedResponseById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedResponses;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedSchemaById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedSchemas;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedComponentUsages;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponseById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponses;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponseUsedBy;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemaById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemas;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemaUsedBy;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for a project's shared component library and, once reused, the links that pin a
/// spec to it. A schema or response saved here is defined once and linked into any number of
/// specs; when it changes, every spec shows a pending update that is applied explicitly, so a
/// shared edit never rewrites a spec behind its owner's back.
/// </summary>
[McpServerToolType]
public class SharedLibraryTools
{
    // ------------------------------------------------------------------
    // Schemas
    // ------------------------------------------------------------------

    [McpServerTool(Name = "list_shared_schemas")]
    [Description("List the reusable schemas of the shared library. Scope 'project' (default) reads the current project's library, 'org' the organization-wide one. Each entry carries the id and rowVersion needed to update or link it.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListSharedSchemas(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which library to read: 'project' (default) or 'org'")] string scope = "project",
        CancellationToken cancellationToken = default)
    {
        // Scope is resolved before anything else, so an invalid scope such as 'team' is rejected
        // before any query is sent.
        var (session, orgId, isOrgScope) = ResolveScope(server, sessionStore, currentUser, scope);

        // The project branch can dereference ProjectPublicId because ResolveScope ran
        // RequireProjectContext for project scope; the org branch never reads it.
        var schemas = isOrgScope
            ? await mediator.Send(new GetOrgSharedSchemasQuery(orgId), cancellationToken)
            : await mediator.Send(new GetSharedSchemasQuery(orgId, session.ProjectPublicId!.Value), cancellationToken);

        // The echoed scope is the canonical word, so a caller passing 'ORG' gets 'org' back.
        // totalCount comes from the query result and is not counted from items here.
        return JsonSerializer.Serialize(new
        {
            scope = isOrgScope ? "org" : "project",
            items = schemas.Items,
            totalCount = schemas.TotalCount
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_shared_schema")]
    [Description("Get one shared schema with its full JSON Schema and rowVersion. Scope 'project' (default) or 'org'. Set includeUsedBy to also list the specs linking it — do that before deleting one; it only works in project scope.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetSharedSchema(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the shared schema")] string schemaId,
        [Description("Which library to read: 'project' (default) or 'org'")] string scope = "project",
        [Description("Also list the specs using this schema — project scope only (default false)")] bool includeUsedBy = false,
        CancellationToken cancellationToken = default)
    {
        var (session, orgId, isOrgScope) = ResolveScope(server, sessionStore, currentUser, scope);
        // The id is parsed after the scope check, so a request with both a bad scope and a bad id
        // reports the scope first.
        var schemaGuid = McpToolHelper.ParseGuid(schemaId, nameof(schemaId));

        // This guard must come before the usedBy block below, which reads ProjectPublicId. In org
        // scope only RequireOrgContext ran, so the session may carry no project for that read.
        if (isOrgScope && includeUsedBy)
        {
            throw new McpContextException(
                "includeUsedBy is only available in project scope — there is no organization-wide usage view. Call get_shared_schema per project instead.");
        }

        // The project query is keyed by organization and project as well as the schema id, while
        // the org query needs only the organization.
        var schema = isOrgScope
            ? await mediator.Send(new GetOrgSharedSchemaByIdQuery(orgId, schemaGuid), cancellationToken)
            : await mediator.Send(new GetSharedSchemaByIdQuery(orgId, session.ProjectPublicId!.Value, schemaGuid), cancellationToken);

        // usedBy stays null unless requested. Whether that null appears in the output depends on
        // McpToolHelper.JsonOptions.
        IReadOnlyList<Qualetro.Modules.ApiDesign.Contracts.Dtos.UsedByDto>? usedBy = null;
        if (includeUsedBy)
        {
            // This is a separate query sent after the fetch above, so an unknown schema id fails
            // on the fetch before any usage lookup runs.
            usedBy = await mediator.Send(
                new GetSharedSchemaUsedByQuery(orgId, session.ProjectPublicId!.Value, schemaGuid),
                cancellationToken);
        }

        // The schema and usedBy are serialized under those property names, with the same canonical
        // scope word as the list tool.
        return JsonSerializer.Serialize(new { scope = isOrgScope ? "org" : "project", schema, usedBy }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "manage_shared_schema")]
    [Description("Create, update or delete a schema in the PROJECT shared library. 'create' needs name and jsonSchema; 'update' needs schemaId and rowVersion and REPLACES the schema — fields you omit are carried over from the current state, so you can change one alone; 'delete' needs schemaId, check get_shared_schema with includeUsedBy first. For the organization library use manage_org_shared_schema. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageSharedSchema(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the shared schema — required for 'update' and 'delete'")] string? schemaId = null,
        [Description("Base64-encoded row version from list_shared_schemas — required for 'update'")] string? rowVersion = null,
        [Description("Schema name, unique within the library (e.g. 'Customer') — required for 'create'")] string? name = null,
        [Description("The JSON Schema document as a JSON string — required for 'create'")] string? jsonSchema = null,
        [Description("Optional description")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        // ResolveProject always demands project context, so this tool cannot run on an
        // organization-only session even though it writes to a library.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        var projectId = session.ProjectPublicId!.Value;

        // Actions match case-insensitively, but error messages and the required-field checks
        // receive the caller's original spelling, e.g. 'UPDATE'.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // The RequiredText calls run in argument order, so when both name and jsonSchema
                // are missing only name is reported. description may be null.
                var detail = await mediator.Send(
                    new CreateSharedSchemaCommand(orgId, projectId, RequiredText(name, nameof(name), action),
                        RequiredText(jsonSchema, nameof(jsonSchema), action), description, userId),
                    cancellationToken);
                // Created replies with the new id, name, version and rowVersion, so the caller can
                // update the schema at once without listing it again.
                return Created(detail);
            }
            case "update":
            {
                // The id is validated before the read below, so a missing or whitespace schemaId
                // fails without touching the library.
                var id = RequiredGuid(schemaId, nameof(schemaId), action);
                // The current state is fetched only to supply omitted fields. Its own row version
                // is not used; the caller's rowVersion goes into the command instead.
                var existing = await mediator.Send(new GetSharedSchemaByIdQuery(orgId, projectId, id), cancellationToken);
                // Only null carries a field over, so an empty string replaces it. Example: name
                // null, jsonSchema null, description 'Customer record' keeps the stored name and
                // JSON Schema and sets only the description. The rowVersion argument is checked
                // and decoded after the read above has run, so a missing rowVersion is reported
                // only after a successful fetch. Text that is not Base64 makes
                // Convert.FromBase64String throw a FormatException.
                var result = await mediator.Send(new UpdateSharedSchemaCommand(
                    orgId, projectId, id,
                    name ?? existing.Name,
                    jsonSchema ?? existing.JsonSchema,
                    description ?? existing.Description,
                    userId,
                    Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action))), cancellationToken);
                // The new row version is returned Base64-encoded, in the same form this tool
                // accepts, so it can feed the next update directly.
                return Updated(id, result.RowVersion);
            }
            case "delete":
            {
                // The delete command gets the organization, project, schema id and acting user. No
                // usage check is made here.
                await mediator.Send(new DeleteSharedSchemaCommand(
                    orgId, projectId, RequiredGuid(schemaId, nameof(schemaId), action), userId), cancellationToken);
                // schemaId is known to be non-blank because RequiredGuid passed above. The
                // caller's raw string is echoed rather than the parsed Guid, so its formatting is
                // kept.
                return Deleted(schemaId!);
            }
            default:
                // InvalidAction builds the exception and this line throws it, which lets the
                // switch end every path in a return or throw.
                throw InvalidAction(action);
        }
    }

    [McpServerTool(Name = "manage_org_shared_schema")]
    [Description("Create, update or delete a schema in the ORGANIZATION shared library — the standards every project can fork. 'create' needs name and jsonSchema; 'update' needs schemaId and rowVersion and REPLACES the schema, omitted fields are carried over; 'delete' needs schemaId. Read them with list_shared_schemas(scope: 'org').")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgSharedSchema(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the shared schema — required for 'update' and 'delete'")] string? schemaId = null,
        [Description("Base64-encoded row version from list_shared_schemas — required for 'update'")] string? rowVersion = null,
        [Description("Schema name, unique within the library — required for 'create'")] string? name = null,
        [Description("The JSON Schema document as a JSON string — required for 'create'")] string? jsonSchema = null,
        [Description("Optional description")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        // ResolveOrg requires organization context only, so this tool works without a project in
        // the session.
        var (session, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Same order of required-field checks as the project create. The command carries
                // no project id, so the schema lands in the organization library.
                var detail = await mediator.Send(
                    new CreateOrgSharedSchemaCommand(orgId, RequiredText(name, nameof(name), action),
                        RequiredText(jsonSchema, nameof(jsonSchema), action), description, userId),
                    cancellationToken);
                return Created(detail);
            }
            case "update":
            {
                // The id is validated before the organization-library read.
                var id = RequiredGuid(schemaId, nameof(schemaId), action);
                // Same read-merge-write as the project update: omitted (null) fields are taken
                // from this fetch, and the caller's rowVersion is decoded after it.
                var existing = await mediator.Send(new GetOrgSharedSchemaByIdQuery(orgId, id), cancellationToken);
                var result = await mediator.Send(new UpdateOrgSharedSchemaCommand(
                    orgId, id,
                    name ?? existing.Name,
                    jsonSchema ?? existing.JsonSchema,
                    description ?? existing.Description,
                    userId,
                    Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action))), cancellationToken);
                return Updated(id, result.RowVersion);
            }
            case "delete":
            {
                // The organization delete command is keyed by organization and schema id alone.
                // This method does not look at any project that forked the schema.
                await mediator.Send(new DeleteOrgSharedSchemaCommand(
                    orgId, RequiredGuid(schemaId, nameof(schemaId), action), userId), cancellationToken);
                // Echoes the caller's schemaId string, known non-blank from RequiredGuid above.
                return Deleted(schemaId!);
            }
            default:
                throw InvalidAction(action);
        }
    }

    // ------------------------------------------------------------------
    // Responses
    // ------------------------------------------------------------------

    [McpServerTool(Name = "list_shared_responses")]
    [Description("List the reusable responses of the shared library. Scope 'project' (default) reads the current project's library, 'org' the organization-wide one. Each entry carries the id and rowVersion needed to update or link it.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListSharedResponses(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which library to read: 'project' (default) or 'org'")] string scope = "project",
        CancellationToken cancellationToken = default)
    {
        // Same scope resolution as list_shared_schemas: project scope requires project context,
        // org scope requires organization context.
        var (session, orgId, isOrgScope) = ResolveScope(server, sessionStore, currentUser, scope);

        // As with schemas, ProjectPublicId is read only in the project branch, where ResolveScope
        // verified it.
        var responses = isOrgScope
            ? await mediator.Send(new GetOrgSharedResponsesQuery(orgId), cancellationToken)
            : await mediator.Send(new GetSharedResponsesQuery(orgId, session.ProjectPublicId!.Value), cancellationToken);

        // Output has the same shape as the schema list, so a client can use one parser for both.
        return JsonSerializer.Serialize(new
        {
            scope = isOrgScope ? "org" : "project",
            items = responses.Items,
            totalCount = responses.TotalCount
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_shared_response")]
    [Description("Get one shared response with its schema, headers, example and rowVersion. Scope 'project' (default) or 'org'. Set includeUsedBy to also list the specs linking it — project scope only.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetSharedResponse(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the shared response")] string responseId,
        [Description("Which library to read: 'project' (default) or 'org'")] string scope = "project",
        [Description("Also list the specs using this response — project scope only (default false)")] bool includeUsedBy = false,
        CancellationToken cancellationToken = default)
    {
        // Scope is checked before the id is parsed, so an invalid scope is the first error
        // reported.
        var (session, orgId, isOrgScope) = ResolveScope(server, sessionStore, currentUser, scope);
        var responseGuid = McpToolHelper.ParseGuid(responseId, nameof(responseId));

        // Must run before the usedBy block, which reads ProjectPublicId, because in org scope
        // project context was never verified.
        if (isOrgScope && includeUsedBy)
        {
            throw new McpContextException(
                "includeUsedBy is only available in project scope — there is no organization-wide usage view. Call get_shared_response per project instead.");
        }

        // The response detail includes what the tool description lists: schema, headers, example
        // and rowVersion.
        var response = isOrgScope
            ? await mediator.Send(new GetOrgSharedResponseByIdQuery(orgId, responseGuid), cancellationToken)
            : await mediator.Send(new GetSharedResponseByIdQuery(orgId, session.ProjectPublicId!.Value, responseGuid), cancellationToken);

        // Left null unless requested, and then filled by a second query after the fetch.
        IReadOnlyList<Qualetro.Modules.ApiDesign.Contracts.Dtos.UsedByDto>? usedBy = null;
        if (includeUsedBy)
        {
            usedBy = await mediator.Send(
                new GetSharedResponseUsedByQuery(orgId, session.ProjectPublicId!.Value, responseGuid),
                cancellationToken);
        }

        // Same shape as get_shared_schema, with the detail under 'response' instead of 'schema'.
        return JsonSerializer.Serialize(new { scope = isOrgScope ? "org" : "project", response, usedBy }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "manage_shared_response")]
    [Description("Create, update or delete a response in the PROJECT shared library. 'create' needs name; 'update' needs responseId and rowVersion and REPLACES the response — omitted fields are carried over from the current state; 'delete' needs responseId, check get_shared_response with includeUsedBy first. For the organization library use manage_org_shared_response. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageSharedResponse(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the shared response — required for 'update' and 'delete'")] string? responseId = null,
        [Description("Base64-encoded row version from list_shared_responses — required for 'update'")] string? rowVersion = null,
        [Description("Response name, unique within the library (e.g. 'NotFound') — required for 'create'")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("Content type, defaults to 'application/json' when creating")] string? contentType = null,
        [Description("Optional JSON Schema for the response body, as a JSON string")] string? schemaJson = null,
        [Description("Optional response headers as a JSON object string")] string? headers = null,
        [Description("Optional example payload")] string? example = null,
        CancellationToken cancellationToken = default)
    {
        // Project context is required for every action, including delete.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        var projectId = session.ProjectPublicId!.Value;

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Only name is checked here; description, contentType, schemaJson, headers and
                // example pass through as given, null included, and this method applies no default
                // of its own.
                var detail = await mediator.Send(
                    new CreateSharedResponseCommand(orgId, projectId, RequiredText(name, nameof(name), action),
                        description, contentType, schemaJson, headers, example, userId),
                    cancellationToken);
                // The response overload of Created is chosen by the DTO type the command returns.
                return Created(detail);
            }
            case "update":
            {
                // The id is validated before the current response is fetched.
                var id = RequiredGuid(responseId, nameof(responseId), action);
                // Fetched only to fill omitted fields; the caller's rowVersion is what the command
                // receives.
                var existing = await mediator.Send(new GetSharedResponseByIdQuery(orgId, projectId, id), cancellationToken);
                // Each of the six fields falls back separately. Example: sending only example
                // keeps the stored name, description, contentType, schemaJson and headers. A field
                // cannot be cleared to null this way, because null means carry over. The
                // rowVersion is decoded after the fetch.
                var result = await mediator.Send(new UpdateSharedResponseCommand(
                    orgId, projectId, id,
                    name ?? existing.Name,
                    description ?? existing.Description,
                    contentType ?? existing.ContentType,
                    schemaJson ?? existing.SchemaJson,
                    headers ?? existing.Headers,
                    example ?? existing.Example,
                    userId,
                    Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action))), cancellationToken);
                // Returns the fresh row version in Base64 for the next update.
                return Updated(id, result.RowVersion);
            }
            case "delete":
            {
                // The project delete needs organization, project, response id and user.
                await mediator.Send(new DeleteSharedResponseCommand(
                    orgId, projectId, RequiredGuid(responseId, nameof(responseId), action), userId), cancellationToken);
                // responseId is non-blank here because RequiredGuid accepted it.
                return Deleted(responseId!);
            }
            default:
                // The same create/update/delete message as the schema tools.
                throw InvalidAction(action);
        }
    }

    [McpServerTool(Name = "manage_org_shared_response")]
    [Description("Create, update or delete a response in the ORGANIZATION shared library — the standards every project can fork. 'create' needs name; 'update' needs responseId and rowVersion and REPLACES the response, omitted fields are carried over; 'delete' needs responseId. Read them with list_shared_responses(scope: 'org').")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgSharedResponse(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the shared response — required for 'update' and 'delete'")] string? responseId = null,
        [Description("Base64-encoded row version from list_shared_responses — required for 'update'")] string? rowVersion = null,
        [Description("Response name, unique within the library — required for 'create'")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("Content type, defaults to 'application/json' when creating")] string? contentType = null,
        [Description("Optional JSON Schema for the response body, as a JSON string")] string? schemaJson = null,
        [Description("Optional response headers as a JSON object string")] string? headers = null,
        [Description("Optional example payload")] string? example = null,
        CancellationToken cancellationToken = default)
    {
        // Organization context only, so no project is read or required.
        var (session, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Organization create takes the same optional fields as the project one but no
                // project id.
                var detail = await mediator.Send(
                    new CreateOrgSharedResponseCommand(orgId, RequiredText(name, nameof(name), action),
                        description, contentType, schemaJson, headers, example, userId),
                    cancellationToken);
                return Created(detail);
            }
            case "update":
            {
                // The id is validated before the organization-library read.
                var id = RequiredGuid(responseId, nameof(responseId), action);
                // Same carry-over rule as the project response update: null fields come from this
                // fetch and the caller's rowVersion is sent unchanged.
                var existing = await mediator.Send(new GetOrgSharedResponseByIdQuery(orgId, id), cancellationToken);
                var result = await mediator.Send(new UpdateOrgSharedResponseCommand(
                    orgId, id,
                    name ?? existing.Name,
                    description ?? existing.Description,
                    contentType ?? existing.ContentType,
                    schemaJson ?? existing.SchemaJson,
                    headers ?? existing.Headers,
                    example ?? existing.Example,
                    userId,
                    Convert.FromBase64String(RequiredText(rowVersion, nameof(rowVersion), action))), cancellationToken);
                return Updated(id, result.RowVersion);
            }
            case "delete":
            {
                // Keyed by organization and response id; projects that forked it are not looked at
                // here.
                await mediator.Send(new DeleteOrgSharedResponseCommand(
                    orgId, RequiredGuid(responseId, nameof(responseId), action), userId), cancellationToken);
                return Deleted(responseId!);
            }
            default:
                throw InvalidAction(action);
        }
    }

    // ------------------------------------------------------------------
    // Moving components between a spec and a library
    // ------------------------------------------------------------------

    [McpServerTool(Name = "promote_to_shared_library")]
    [Description("Promote a schema or response that lives inside one spec into the project's shared library, so other specs can link it. Get componentId from list_schemas or list_response_components. Fails if the library already holds that name. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> PromoteToSharedLibrary(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification the component lives in")] string specId,
        [Description("What to promote: 'schema' or 'response'")] string componentType,
        [Description("Public ID (GUID) of the spec-local schema or response component")] string componentId,
        CancellationToken cancellationToken = default)
    {
        // Promotion writes into the project library, so project context and the acting user are
        // required.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        var projectId = session.ProjectPublicId!.Value;
        // All three arguments are validated before any command is sent. A bad specId is reported
        // before a bad componentId, and either before a bad componentType.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var componentGuid = McpToolHelper.ParseGuid(componentId, nameof(componentId));
        // ParseComponentType returns only 'schema' or 'response', so comparing with 'schema' and
        // otherwise falling through to the response branch covers every accepted value.
        var type = ParseComponentType(componentType);

        if (type == "schema")
        {
            var schema = await mediator.Send(
                new PromoteSchemaToLibraryCommand(orgId, projectId, specGuid, componentGuid, userId),
                cancellationToken);
            // The reply echoes the normalized type word, so a caller passing 'Schema' sees
            // 'schema'.
            return Promoted("schema", schema.Id, schema.Name, schema.RowVersion);
        }

        var response = await mediator.Send(
            new PromoteResponseToLibraryCommand(orgId, projectId, specGuid, componentGuid, userId),
            cancellationToken);
        // Reached only when the component type was 'response'.
        return Promoted("response", response.Id, response.Name, response.RowVersion);
    }

    [McpServerTool(Name = "fork_org_component_to_project")]
    [Description("Copy a schema or response from the ORGANIZATION library into the current project's library, where it can be edited independently. Get sourceId from list_shared_schemas/list_shared_responses with scope 'org'. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ForkOrgComponentToProject(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to fork: 'schema' or 'response'")] string componentType,
        [Description("Public ID (GUID) of the organization-library schema or response")] string sourceId,
        CancellationToken cancellationToken = default)
    {
        // The fork copies into the current project's library, so project context is required even
        // though the source lives in the organization library.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        var projectId = session.ProjectPublicId!.Value;
        // The source id names an organization-library item; the command also receives the project
        // id as the destination.
        var sourceGuid = McpToolHelper.ParseGuid(sourceId, nameof(sourceId));
        // Validated after sourceId, so a bad sourceId is reported first.
        var type = ParseComponentType(componentType);

        if (type == "schema")
        {
            var schema = await mediator.Send(
                new ForkOrgSchemaToProjectCommand(orgId, projectId, sourceGuid, userId),
                cancellationToken);
            // The returned id is the new project copy's id, which is what later project-scope
            // updates and links use.
            return Forked("schema", schema.Id, schema.Name, schema.RowVersion);
        }

        var response = await mediator.Send(
            new ForkOrgResponseToProjectCommand(orgId, projectId, sourceGuid, userId),
            cancellationToken);
        // Reached only for 'response', the sole other value ParseComponentType allows.
        return Forked("response", response.Id, response.Name, response.RowVersion);
    }

    // ------------------------------------------------------------------
    // Component usages and link operations
    // ------------------------------------------------------------------

    [McpServerTool(Name = "list_shared_component_usages")]
    [Description("List which shared-library components a spec links, including whether the library has a newer version than the spec is pinned to (hasUpdate). The usage ids returned here are what manage_shared_component_link needs for 'unlink' and 'accept_update'. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListSharedComponentUsages(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter by a specific version")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        // The user id is still resolved here even though the discard drops it, so this read tool
        // needs a current user like the write tools.
        var (session, _, orgId) = ResolveProject(server, sessionStore, currentUser);

        // Only a null versionId skips the filter; an empty string is handed to ParseGuid rather
        // than treated as absent.
        var usages = await mediator.Send(new GetSharedComponentUsagesQuery(
            orgId,
            session.ProjectPublicId!.Value,
            McpToolHelper.ParseGuid(specId, nameof(specId)),
            versionId is null ? null : McpToolHelper.ParseGuid(versionId, nameof(versionId))), cancellationToken);

        // totalCount is counted from the returned list here, whereas the library list tools take
        // TotalCount from the query result.
        return JsonSerializer.Serialize(new { usages, totalCount = usages.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "manage_shared_component_link")]
    [Description("Link a shared-library component into a spec, remove that link, or pull in the library's newer version. 'link' needs componentType and componentId (from list_shared_schemas or list_shared_responses); 'unlink' and 'accept_update' need usageId from list_shared_component_usages. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageSharedComponentLink(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What to do: 'link', 'unlink' or 'accept_update'")] string action,
        [Description("What is being linked: 'schema' or 'response' — required for 'link'")] string? componentType = null,
        [Description("Public ID (GUID) of the shared component — required for 'link'")] string? componentId = null,
        [Description("Public ID (GUID) of the usage — required for 'unlink' and 'accept_update'")] string? usageId = null,
        [Description("Optional version ID (GUID) to link into a specific version")] string? versionId = null,
        [Description("Optional name the component gets inside this spec, if it should differ")] string? localOverrideName = null,
        CancellationToken cancellationToken = default)
    {
        // Linking changes a spec, so project context and the acting user are required for all
        // three actions.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        var projectId = session.ProjectPublicId!.Value;
        // specId is parsed before the action is inspected, so a bad specId is reported even when
        // the action is also invalid.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // Actions match case-insensitively; 'accept_update' must keep its underscore.
        switch (action.ToLowerInvariant())
        {
            case "link":
            {
                // Arguments are checked in order, versionId, then componentId, then componentType,
                // so the first bad one is reported. A null localOverrideName is passed through
                // unchanged.
                var usage = await mediator.Send(new LinkSharedComponentCommand(
                    orgId,
                    projectId,
                    specGuid,
                    versionId is null ? null : McpToolHelper.ParseGuid(versionId, nameof(versionId)),
                    RequiredGuid(componentId, nameof(componentId), action),
                    ParseComponentType(RequiredText(componentType, nameof(componentType), action)),
                    localOverrideName,
                    userId), cancellationToken);
                // The returned usage carries the usage id that unlink and accept_update require
                // later.
                return JsonSerializer.Serialize(new { status = "linked", usage }, McpToolHelper.JsonOptions);
            }
            case "unlink":
            {
                // Unlink takes only the usage id, not the component id or type; componentType and
                // componentId are ignored for this action.
                await mediator.Send(new UnlinkSharedComponentCommand(
                    orgId,
                    projectId,
                    specGuid,
                    RequiredGuid(usageId, nameof(usageId), action),
                    userId), cancellationToken);
                // Echoes the caller's usageId string, known non-blank because RequiredGuid
                // accepted it above.
                return JsonSerializer.Serialize(new { status = "unlinked", id = usageId }, McpToolHelper.JsonOptions);
            }
            case "accept_update":
            {
                // Accept-update is keyed by usage id, which identifies the link whose pinned
                // version is brought up to the library's.
                var usage = await mediator.Send(new AcceptSharedComponentUpdateCommand(
                    orgId,
                    projectId,
                    specGuid,
                    RequiredGuid(usageId, nameof(usageId), action),
                    userId), cancellationToken);
                // The reply includes the refreshed usage, so the caller can confirm the update
                // from it without listing usages again.
                return JsonSerializer.Serialize(new { status = "updated", usage }, McpToolHelper.JsonOptions);
            }
            default:
                // This tool has its own message because its actions differ from the
                // create/update/delete set in InvalidAction.
                throw new McpContextException($"Invalid action '{action}'. Use 'link', 'unlink' or 'accept_update'.");
        }
    }

    // ------------------------------------------------------------------
    // Shared helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolves the session and tenant for schema and response tools, which work against either
    /// a project library or the organization library. The session's project context is verified
    /// only when it is used, so organization-scoped tokens can use the org library without one.
    /// </summary>
    private static (McpSessionContext Session, long OrgId, bool IsOrgScope) ResolveScope(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, string scope)
    {
        // Scope matching ignores case, so 'Org' and 'ORG' both select the organization library.
        // Any other value throws before the session is read.
        var isOrgScope = scope.ToLowerInvariant() switch
        {
            "org" => true,
            "project" => false,
            _ => throw new McpContextException($"Invalid scope '{scope}'. Use 'project' or 'org'.")
        };

        // The session is fetched after the scope check, so an invalid scope fails even when no
        // session exists.
        var session = McpToolHelper.GetSession(server, sessionStore);

        if (isOrgScope)
        {
            // Only organization context is demanded here, which leaves session.ProjectPublicId
            // unverified on this path.
            session.RequireOrgContext();
        }
        else
        {
            // Project context verified here is what lets callers dereference ProjectPublicId in
            // project scope.
            session.RequireProjectContext();
        }

        // The session's organization id is preferred; the current user's organization is asked for
        // only when the session has none.
        return (session, session.OrganizationId ?? currentUser.GetRequiredOrganizationId(), isOrgScope);
    }

    /// <summary>
    /// Used by every tool that writes to or reads a spec within a project. It returns the session,
    /// the acting user and the organization id.
    /// </summary>
    private static (McpSessionContext Session, long UserId, long OrgId) ResolveProject(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Verifying project context here is what makes the ProjectPublicId dereferences in the
        // calling tools valid.
        session.RequireProjectContext();
        // The user id is requested before the organization id, and the session's organization id
        // wins over the user's when both exist.
        return (session, currentUser.GetRequiredUserId(), session.OrganizationId ?? currentUser.GetRequiredOrganizationId());
    }

    /// <summary>
    /// Used by the organization-library management tools; it checks organization context, not
    /// project context.
    /// </summary>
    private static (McpSessionContext Session, long UserId, long OrgId) ResolveOrg(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        // Resolves the user and organization the same way as ResolveProject.
        return (session, currentUser.GetRequiredUserId(), session.OrganizationId ?? currentUser.GetRequiredOrganizationId());
    }

    /// <summary>
    /// Normalizes case and returns the literal, e.g. 'Response' becomes 'response', so callers can
    /// compare with plain string equality.
    /// </summary>
    private static string ParseComponentType(string value) => value.ToLowerInvariant() switch
    {
        "schema" => "schema",
        "response" => "response",
        _ => throw new McpContextException($"Invalid componentType '{value}'. Use 'schema' or 'response'.")
    };

    /// <summary>
    /// The schema-detail overload of Created picks the fields a caller needs to address the new
    /// item afterwards.
    /// </summary>
    private static string Created(Qualetro.Modules.ApiDesign.Contracts.Dtos.SharedSchemaDetailDto schema) =>
        JsonSerializer.Serialize(new
        {
            status = "created",
            id = schema.Id,
            name = schema.Name,
            version = schema.Version,
            rowVersion = schema.RowVersion
        }, McpToolHelper.JsonOptions);

    /// <summary>
    /// The response-detail overload of Created; the reply has the same shape as the schema one.
    /// </summary>
    private static string Created(Qualetro.Modules.ApiDesign.Contracts.Dtos.SharedResponseDetailDto response) =>
        JsonSerializer.Serialize(new
        {
            status = "created",
            id = response.Id,
            name = response.Name,
            version = response.Version,
            rowVersion = response.RowVersion
        }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Takes raw bytes and Base64-encodes them, matching the format the update tools decode from
    /// their rowVersion argument.
    /// </summary>
    private static string Updated(Guid id, byte[] rowVersion) =>
        JsonSerializer.Serialize(new { status = "updated", id, rowVersion = Convert.ToBase64String(rowVersion) }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Echoes the id string exactly as the caller supplied it.
    /// </summary>
    private static string Deleted(string id) =>
        JsonSerializer.Serialize(new { status = "deleted", id }, McpToolHelper.JsonOptions);

    /// <summary>
    /// rowVersion here is already a string, taken as the DTO supplies it, unlike Updated, which
    /// encodes bytes.
    /// </summary>
    private static string Promoted(string componentType, Guid id, string name, string rowVersion) =>
        JsonSerializer.Serialize(new { status = "promoted", componentType, id, name, rowVersion }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Same shape as Promoted with status 'forked', so the caller learns the new project-library
    /// item's id.
    /// </summary>
    private static string Forked(string componentType, Guid id, string name, string rowVersion) =>
        JsonSerializer.Serialize(new { status = "forked", componentType, id, name, rowVersion }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Returns rather than throws the exception, so call sites can write 'throw
    /// InvalidAction(action)' and the compiler treats the branch as ending.
    /// </summary>
    private static McpContextException InvalidAction(string action) =>
        new($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");

    /// <summary>
    /// Null, empty and whitespace-only all count as missing. Example: '  ' for schemaId under
    /// 'update' gives 'schemaId is required for action 'update'.' Non-blank text goes to ParseGuid
    /// for format checking.
    /// </summary>
    private static Guid RequiredGuid(string? value, string paramName, string action) =>
        !string.IsNullOrWhiteSpace(value)
            ? McpToolHelper.ParseGuid(value, paramName)
            : throw new McpContextException($"{paramName} is required for action '{action}'.");

    /// <summary>
    /// Blank values are rejected, but accepted text is returned untrimmed, so ' Customer ' keeps
    /// its spaces.
    /// </summary>
    private static string RequiredText(string? value, string paramName, string action) =>
        !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new McpContextException($"{paramName} is required for action '{action}'.");
}
