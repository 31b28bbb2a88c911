using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSchema;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemas;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for the schemas (OpenAPI components/schemas) of an API specification.
/// </summary>
[McpServerToolType]
public class SchemaTools
{
    [McpServerTool(Name = "list_schemas"), Description("List the schemas (components/schemas) of an API specification, optionally of one version. Each item's id is the schemaId (or componentId) other tools take. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListSchemas(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to list only that version's schemas")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This must precede the ProjectPublicId!.Value reads below.
        session.RequireProjectContext();
        // The session's organization wins. The user's organization is used only when the session
        // has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Only null skips the version filter. An empty string goes to ParseGuid and fails as a
        // required GUID.
        Guid? versionGuid = versionId is not null ? McpToolHelper.ParseGuid(versionId, nameof(versionId)) : null;

        // versionId was parsed just above, so a malformed versionId is reported before a malformed
        // specId.
        var schemas = await mediator.Send(new GetSchemasQuery(
            orgId, session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(specId, nameof(specId)), versionGuid,
            currentUser.GetRequiredUserId()), cancellationToken);

        // The JSON Schema text and row version are left to get_schema, to keep the list short.
        return JsonSerializer.Serialize(new
        {
            Items = schemas.Items.Select(s => new { s.Id, s.Name, s.Description, s.SchemaType, s.Kind, s.PropertyCount, s.RefPath, s.CreatedAt, s.ModifiedAt }),
            schemas.TotalCount
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_schema"), Description("Get a schema with its JSON Schema definition and its rowVersion for update_schema. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetSchema(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the schema")] string schemaId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // This query takes no organization id, unlike the list and create commands in this class.
        var schema = await mediator.Send(new GetSchemaByIdQuery(
            session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(specId, nameof(specId)),
            McpToolHelper.ParseGuid(schemaId, nameof(schemaId)), currentUser.GetRequiredUserId()), cancellationToken);
        return JsonSerializer.Serialize(schema, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "create_schema"), Description("Create a schema in a spec version. Reference it from other schemas as '#/components/schemas/{name}'. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> CreateSchema(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version to add the schema to")] string versionId,
        [Description("Schema name, a valid identifier (e.g. 'Order')")] string name,
        [Description("The JSON Schema definition as a JSON string")] string jsonSchema,
        [Description("Description of the schema")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var created = await mediator.Send(new CreateSchemaCommand(
            orgId, session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(specId, nameof(specId)),
            McpToolHelper.ParseGuid(versionId, nameof(versionId)), name, jsonSchema, description,
            currentUser.GetRequiredUserId()), cancellationToken);
        // The reply carries the new schema's rowVersion, so a first update_schema need not call
        // get_schema.
        return JsonSerializer.Serialize(new { status = "created", id = created.Id, name = created.Name, rowVersion = created.RowVersion }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "update_schema"), Description("Update a schema's name, JSON Schema or description. Omit a field to keep its current value. Requires the rowVersion from get_schema. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> UpdateSchema(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the schema belongs to")] string versionId,
        [Description("Public ID (GUID) of the schema")] string schemaId,
        [Description("Base64-encoded row version of the schema (for concurrency control), from get_schema")] string rowVersion,
        [Description("New name, or omit to keep the current one")] string? name = null,
        [Description("New JSON Schema definition, or omit to keep the current one")] string? jsonSchema = null,
        [Description("New description, or omit to keep the current one")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var schemaGuid = McpToolHelper.ParseGuid(schemaId, nameof(schemaId));
        // This is decoded before any query is sent. Text that is not valid base64 throws
        // FormatException from Convert rather than a McpContextException.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        // The command replaces every field, so omitted ones are filled from the stored schema; the
        // caller's row version, not the re-read one, drives the concurrency check.
        var current = await mediator.Send(new GetSchemaByIdQuery(session.ProjectPublicId!.Value, specGuid, schemaGuid, userId), cancellationToken);
        // versionId is parsed only here, after the read. For name, jsonSchema and description, an
        // empty string is not null, so it is sent as the new value instead of keeping the stored
        // one.
        var result = await mediator.Send(new UpdateSchemaCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, McpToolHelper.ParseGuid(versionId, nameof(versionId)), schemaGuid,
            name ?? current.Name, jsonSchema ?? current.JsonSchema, description ?? current.Description,
            userId, rowVersionBytes), cancellationToken);
        // The new row version is returned base64-encoded, the form the rowVersion argument takes,
        // so consecutive updates can chain without a get_schema in between. id echoes the parsed
        // GUID.
        return JsonSerializer.Serialize(new { status = "updated", id = schemaGuid, rowVersion = Convert.ToBase64String(result.RowVersion) }, McpToolHelper.JsonOptions);
    }
}
