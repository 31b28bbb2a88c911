/*
 * Exposes header-component management to MCP clients as static tool methods. Each method turns
 * string arguments into GUIDs, byte arrays and a level context, sends MediatR queries and
 * commands, and returns the result serialized as JSON. Spec and project tools start from
 * HeaderPolicyTools.ResolveLevel and branch on IsSpec to pick the spec or project variant of each
 * request; organization tools start from HeaderPolicyTools.ResolveOrg instead. Updates follow a
 * fixed order: read the current component, lay the caller's non-null arguments over it, send the
 * full update with the caller's row version, then return the new row version. Creates and updates
 * answer through the shared Created and Updated helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteProjectHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponents;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderComponentById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderComponents;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderComponentById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools managing header components at every level — spec, project and organization.
/// Each level has the same core lifecycle, so list / get / manage /
/// delete are merged into one operation dispatched by a <c>level</c> argument rather than
/// repeated per level; the level fields are shared too, keeping the schema size bounded.
/// Spec- and project-level tools resolve the project through the current MCP session;
/// organization tools resolve the organization.
///
/// <para>
/// <c>manage_header_component</c> uses create-or-PUT semantics: the create and update
/// commands take the full representation, so a partial change reads the current
/// component and resends it with the change applied — carrying <c>schemaId</c> too, so
/// repairing invalid schema metadata never needs a separate call. The response is small,
/// <c>{status, id, rowVersion}</c>: chain <c>rowVersion</c> into the next update.
/// </para>
/// </summary>
[McpServerToolType]
public class HeaderComponentTools
{
    /// <summary>
    /// Lists one level's components and can add usage counts; the permission attribute asks only
    /// for specs:read, the same as get_header_component.
    /// </summary>
    [McpServerTool(Name = "list_header_components"),
     Description("List the header components defined at one level: 'spec' (needs specId) or 'project'. " +
                 "Set includeUsageCounts to see how often each is referenced — spec level only. " +
                 "Returns the ids and rowVersions needed to change them or assign them in a header policy. " +
                 "Requires project context."),
     RequireMcpPermission("specs:read")]
    public static async Task<string> ListHeaderComponents(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which level to read: 'spec' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        [Description("Optional version ID (GUID) to filter by a specific version — spec level only")] string? versionId = null,
        [Description("Also return how often each component is referenced — spec level only (default false)")]
        bool includeUsageCounts = false,
        CancellationToken cancellationToken = default)
    {
        // Level resolution comes first, so an unknown level or a missing spec context fails before
        // any argument below is parsed or any request is sent.
        HeaderPolicyTools.LevelContext levelContext =
            HeaderPolicyTools.ResolveLevel(server, sessionStore, currentUser, level, specId);
        // versionId is parsed whenever it is given, even at project level, so a malformed value is
        // rejected there too. At project level the parsed value is then never sent, because the
        // project query takes no version.
        Guid? versionGuid = versionId is null ? null : McpToolHelper.ParseGuid(versionId, "versionId");

        // Usage counts exist only per specification, so this guard rejects the combination up
        // front. It also means the counts query below is reached only at spec level.
        if (!levelContext.IsSpec && includeUsageCounts)
        {
            throw new McpContextException(
                "includeUsageCounts is only available at spec level — usage is counted per specification.");
        }

        // Spec level scopes the listing by org, project, spec, optional version and user; project
        // level needs only org and project. Both queries return the same HeaderComponentListDto,
        // so the serialization below does not care which branch ran.
        HeaderComponentListDto result = levelContext.IsSpec
            ? await mediator.Send(new GetHeaderComponentsQuery(
                levelContext.OrgId, levelContext.ProjectId, levelContext.SpecId!.Value, versionGuid,
                levelContext.UserId), cancellationToken)
            : await mediator.Send(new GetProjectHeaderComponentsQuery(
                levelContext.OrgId, levelContext.ProjectId), cancellationToken);

        // Stays null unless counts were requested, so the response always carries a usageCounts
        // key, set to null when not asked for.
        object? counts = null;
        if (includeUsageCounts)
        {
            counts = await mediator.Send(new GetHeaderComponentUsageCountsQuery(
                levelContext.OrgId, levelContext.ProjectId, levelContext.SpecId!.Value, versionGuid,
                levelContext.UserId), cancellationToken);
        }

        // The level is echoed back as a normalized lowercase word derived from IsSpec, not from
        // the raw argument. Items and TotalCount are lifted out of the list DTO so the JSON stays
        // flat.
        return JsonSerializer.Serialize(
            new { level = levelContext.IsSpec ? "spec" : "project", result.Items, result.TotalCount, usageCounts = counts },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one component, optionally with what references it; the description steers callers to
    /// check usage before deleting.
    /// </summary>
    [McpServerTool(Name = "get_header_component"),
     Description("Get one header component with its schema details and rowVersion. Level 'spec' (needs specId) " +
                 "or 'project'. Set includeUsage to also list what references it — spec level only; do " +
                 "that before deleting one. Requires project context."),
     RequireMcpPermission("specs:read")]
    public static async Task<string> GetHeaderComponent(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the header component")] string componentId,
        [Description("Which level to read: 'spec' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        [Description("Also list what references this component — spec level only (default false)")]
        bool includeUsage = false,
        [Description("Optional version ID (GUID) to narrow includeUsage to one version")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        // Same resolution as the list tool; the component id below is parsed only after the level
        // is accepted.
        HeaderPolicyTools.LevelContext levelContext =
            HeaderPolicyTools.ResolveLevel(server, sessionStore, currentUser, level, specId);
        // componentId is mandatory here, so it is parsed unconditionally, unlike versionId, which
        // is parsed only inside the usage branch.
        Guid componentGuid = McpToolHelper.ParseGuid(componentId, "componentId");

        // Usage is tracked per specification, so the flag is refused at project level before any
        // query runs.
        if (!levelContext.IsSpec && includeUsage)
        {
            throw new McpContextException(
                "includeUsage is only available at spec level — usage is tracked per specification.");
        }

        // The spec-level by-id query is sent without OrgId (project, spec, component, user), while
        // the project query is scoped by org and project only.
        HeaderComponentDetailDto component = levelContext.IsSpec
            ? await mediator.Send(new GetHeaderComponentByIdQuery(
                levelContext.ProjectId, levelContext.SpecId!.Value, componentGuid, levelContext.UserId), cancellationToken)
            : await mediator.Send(new GetProjectHeaderComponentByIdQuery(
                levelContext.OrgId, levelContext.ProjectId, componentGuid), cancellationToken);

        object? usage = null;
        // Only reached with includeUsage set, which the guard above limits to spec level.
        if (includeUsage)
        {
            // versionId is parsed inline here, so a malformed versionId is ignored entirely when
            // includeUsage is false. When it is absent, null is passed and usage is not narrowed
            // to one version.
            usage = await mediator.Send(new GetHeaderComponentUsageQuery(
                levelContext.ProjectId, levelContext.SpecId!.Value, componentGuid,
                levelContext.UserId, versionId is null ? null : McpToolHelper.ParseGuid(versionId, "versionId")), cancellationToken);
        }

        // usage serializes as null when not requested; component carries the full detail DTO
        // including its row version.
        return JsonSerializer.Serialize(
            new { level = levelContext.IsSpec ? "spec" : "project", component, usage },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Handles create and update for spec and project levels; delete lives in its own tool with a
    /// stricter permission, specs:delete.
    /// </summary>
    [McpServerTool(Name = "manage_header_component"),
     Description("Create or update a header component at spec or project level. 'create' needs name and " +
                 "schemaType; 'update' needs componentId and rowVersion and REPLACES the component — omitted " +
                 "fields are carried over from the current state, so you can change one alone. Spec level " +
                 "additionally needs versionId. Deleting is delete_header_component. Requires project context."),
     RequireMcpPermission("specs:write")]
    public static async Task<string> ManageHeaderComponent(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which level to write: 'spec' or 'project'")] string level,
        [Description("What to do: 'create' or 'update'")] string action,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        [Description("Public ID (GUID) of the spec version — required for level 'spec'")] string? versionId = null,
        [Description("Public ID (GUID) of the header component — required for 'update'")] string? componentId = null,
        [Description("Base64-encoded row version from list_header_components — required for 'update'")] string? rowVersion = null,
        [Description("Header name as it appears on the wire (e.g. 'X-Request-Id') — required for 'create'")] string? name = null,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array' or 'object' — required for 'create'")]
        string? schemaType = null,
        [Description("Whether the header is required. Defaults to false on create, unchanged on update.")] bool? required = null,
        [Description("Optional description")] string? description = null,
        [Description("Optional schema format (e.g. 'uuid', 'date-time')")] string? schemaFormat = null,
        [Description("Optional ID (GUID) of a spec schema to link instead of an inline type — spec level only")]
        string? schemaId = null,
        [Description("Optional example value")] string? example = null,
        [Description("Optional default value")] string? defaultValue = null,
        [Description("Mark the header as deprecated. Defaults to false on create, unchanged on update.")] bool? isDeprecated = null,
        CancellationToken cancellationToken = default)
    {
        // Resolved before the action is even examined, so a bad level fails ahead of an unknown
        // action.
        HeaderPolicyTools.LevelContext levelContext =
            HeaderPolicyTools.ResolveLevel(server, sessionStore, currentUser, level, specId);
        // schemaId is parsed before the switch, so a malformed value fails for either action. Only
        // the spec-level commands take a schema link; the project commands have no such parameter,
        // so schemaGuid is not sent at project level.
        Guid? schemaGuid = schemaId is null ? null : McpToolHelper.ParseGuid(schemaId, "schemaId");

        // Matching is case-insensitive, so 'Create' or 'UPDATE' work; the original spelling is
        // what RequiredText and the error message receive.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // name and schemaType are taken through RequiredText before any command is built,
                // in that order.
                string createName = McpToolHelper.RequiredText(name, "name", action);
                string createSchemaType = McpToolHelper.RequiredText(schemaType, "schemaType", action);

                // Booleans default to false when omitted: with required and isDeprecated both
                // null, the command gets false and false. At spec level versionId goes through
                // RequiredGuid only inside this branch, with the level passed as its context
                // argument.
                HeaderComponentDetailDto created = levelContext.IsSpec
                    ? await mediator.Send(new CreateHeaderComponentCommand(
                        levelContext.OrgId, levelContext.ProjectId, levelContext.SpecId!.Value,
                        McpToolHelper.RequiredGuid(versionId, "versionId", level),
                        createName, createSchemaType, required ?? false, description,
                        schemaFormat, schemaGuid, example, defaultValue, isDeprecated ?? false, levelContext.UserId), cancellationToken)
                    : await mediator.Send(new CreateProjectHeaderComponentCommand(
                        levelContext.OrgId, levelContext.ProjectId,
                        createName, createSchemaType, required ?? false, description,
                        schemaFormat, example, defaultValue, isDeprecated ?? false, levelContext.UserId), cancellationToken);

                // Both create commands return the detail DTO, so its row version can be returned
                // directly without a re-read.
                return Created(created);
            }

            // Update is a read-merge-write: the commands replace every field, so the current
            // component supplies whatever the caller left null.
            case "update":
            {
                // componentId is taken before rowVersion, so a caller missing both meets the
                // componentId requirement first.
                Guid componentGuid = McpToolHelper.RequiredGuid(componentId, "componentId", action);
                // The row version arrives as the Base64 string handed out earlier and is decoded
                // to the bytes the command compares. Text that is not valid Base64 makes
                // Convert.FromBase64String throw FormatException before anything is read.
                byte[] expected = Convert.FromBase64String(
                    McpToolHelper.RequiredText(rowVersion, "rowVersion", action));

                // Read the current state to carry unchanged fields forward — the update
                // commands replace the whole component.
                HeaderComponentDetailDto current = levelContext.IsSpec
                    ? await mediator.Send(new GetHeaderComponentByIdQuery(
                        levelContext.ProjectId, levelContext.SpecId!.Value, componentGuid, levelContext.UserId), cancellationToken)
                    : await mediator.Send(new GetProjectHeaderComponentByIdQuery(
                        levelContext.OrgId, levelContext.ProjectId, componentGuid), cancellationToken);

                // The spec and project paths differ in whether the update command returns the new
                // state.
                if (levelContext.IsSpec)
                {
                    // Each field uses the caller's value when non-null, otherwise the current one.
                    // For example, with only description "Trace id" given, the command gets the
                    // current name, schema type and flags plus the new description. A null
                    // argument therefore never clears a field. The expected bytes come from the
                    // caller, not from the fresh read, so the command checks against the version
                    // the caller last saw. versionId is resolved here, after the current state has
                    // been read.
                    HeaderComponentDetailDto updated = await mediator.Send(new UpdateHeaderComponentCommand(
                        levelContext.OrgId, levelContext.ProjectId, levelContext.SpecId!.Value,
                        McpToolHelper.RequiredGuid(versionId, "versionId", level), componentGuid,
                        name ?? current.Name,
                        schemaType ?? current.SchemaType,
                        required ?? current.Required,
                        description ?? current.Description,
                        schemaFormat ?? current.SchemaFormat,
                        schemaGuid ?? current.SchemaId,
                        example ?? current.Example,
                        defaultValue ?? current.DefaultValue,
                        isDeprecated ?? current.IsDeprecated, levelContext.UserId, expected), cancellationToken);

                    // The spec update command returns the detail DTO, so its id and row version
                    // are returned directly.
                    return Updated(updated.Id, updated.RowVersion);
                }

                // The project update command's result is not used; it carries the same merged
                // fields as the spec path, minus the version and schema link.
                await mediator.Send(new UpdateProjectHeaderComponentCommand(
                    levelContext.OrgId, levelContext.ProjectId, componentGuid,
                    name ?? current.Name,
                    schemaType ?? current.SchemaType,
                    required ?? current.Required,
                    description ?? current.Description,
                    schemaFormat ?? current.SchemaFormat,
                    example ?? current.Example,
                    defaultValue ?? current.DefaultValue,
                    isDeprecated ?? current.IsDeprecated, levelContext.UserId, expected), cancellationToken);

                // The command returns no row version, so re-read to hand back the new one
                // for chaining.
                HeaderComponentDetailDto afterUpdate = await mediator.Send(
                    new GetProjectHeaderComponentByIdQuery(levelContext.OrgId, levelContext.ProjectId, componentGuid),
                    cancellationToken);
                // Returns the re-read row version; passing that string back as rowVersion lets the
                // next update proceed without a fresh list call.
                return Updated(afterUpdate.Id, afterUpdate.RowVersion);
            }

            // Any other action, including 'delete', ends here; the message echoes the caller's
            // original spelling.
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create' or 'update'.");
        }
    }

    /// <summary>
    /// Deletes at spec or project level; the description warns that referencing policies lose the
    /// header, which is why get_header_component offers includeUsage.
    /// </summary>
    [McpServerTool(Name = "delete_header_component"),
     Description("Delete a header component at spec or project level. Spec level also needs versionId. " +
                 "Check get_header_component with includeUsage first — policies referencing it lose " +
                 "the header. Requires project context."),
     RequireMcpPermission("specs:delete")]
    public static async Task<string> DeleteHeaderComponent(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the header component")] string componentId,
        [Description("Which level the component lives at: 'spec' or 'project'")] string level,
        [Description("Public ID (GUID) of the API specification — required for level 'spec'")] string? specId = null,
        [Description("Public ID (GUID) of the spec version — required for level 'spec'")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        // Level resolution precedes the id parse, so a bad level is reported before a malformed
        // componentId.
        HeaderPolicyTools.LevelContext levelContext =
            HeaderPolicyTools.ResolveLevel(server, sessionStore, currentUser, level, specId);
        // componentId is required for every delete, so it is parsed before branching.
        Guid componentGuid = McpToolHelper.ParseGuid(componentId, "componentId");

        // Spec deletes are scoped by spec and version as well; versionId is resolved through
        // RequiredGuid only on this branch.
        if (levelContext.IsSpec)
        {
            await mediator.Send(new DeleteHeaderComponentCommand(
                levelContext.OrgId, levelContext.ProjectId, levelContext.SpecId!.Value,
                McpToolHelper.RequiredGuid(versionId, "versionId", level), componentGuid, levelContext.UserId),
                cancellationToken);
        }
        else
        {
            // Project deletes need no version, so versionId is not read at all at this level.
            await mediator.Send(new DeleteProjectHeaderComponentCommand(
                levelContext.OrgId, levelContext.ProjectId, componentGuid, levelContext.UserId), cancellationToken);
        }

        // The echoed id is the parsed Guid, so the response shows it in the serializer's GUID form
        // rather than the caller's raw string.
        return JsonSerializer.Serialize(new { status = "deleted", componentId = componentGuid }, McpToolHelper.JsonOptions);
    }

    // ---------- organization level ----------

    [McpServerTool(Name = "list_org_header_components"),
     Description("List the organization-wide header components — the ones organization header policies " +
                 "can assign. Requires organization context."),
     RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ListOrgHeaderComponents(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator, CancellationToken cancellationToken = default)
    {
        (_, _, long orgId) = HeaderPolicyTools.ResolveOrg(server, sessionStore, currentUser);

        // Only the organization id scopes this query; the first two values from ResolveOrg are
        // discarded above.
        HeaderComponentListDto result = await mediator.Send(
            new GetOrgHeaderComponentsQuery(orgId), cancellationToken);

        // Unlike the spec/project list, no level key is emitted, since these tools serve the
        // organization level only.
        return JsonSerializer.Serialize(
            new { result.Items, result.TotalCount }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// All organization tools share the org:manage-governance permission, including this read.
    /// </summary>
    [McpServerTool(Name = "get_org_header_component"),
     Description("Get one organization-wide header component with its schema details and rowVersion. " +
                 "Requires organization context."),
     RequireMcpPermission("org:manage-governance")]
    public static async Task<string> GetOrgHeaderComponent(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the header component")] string componentId,
        CancellationToken cancellationToken = default)
    {
        (_, _, long orgId) = HeaderPolicyTools.ResolveOrg(server, sessionStore, currentUser);

        // The id is parsed inline while building the query, so a malformed componentId fails
        // before the query is sent.
        HeaderComponentDetailDto component = await mediator.Send(
            new GetOrgHeaderComponentByIdQuery(orgId, McpToolHelper.ParseGuid(componentId, "componentId")),
            cancellationToken);

        // The component is wrapped in an object so the response shape matches the component key of
        // get_header_component.
        return JsonSerializer.Serialize(new { component }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Organization components merge create, update and delete into one tool under a single
    /// permission; only the second and third values from ResolveOrg are used below, as user and
    /// org.
    /// </summary>
    [McpServerTool(Name = "manage_org_header_component"),
     Description("Create, update or delete an organization-wide header component. 'create' needs name and " +
                 "schemaType; 'update' needs componentId and rowVersion and REPLACES the component, omitted " +
                 "fields are carried over; 'delete' needs componentId. Requires organization context."),
     RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgHeaderComponent(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the header component — required for 'update' and 'delete'")] string? componentId = null,
        [Description("Base64-encoded row version from list_org_header_components — required for 'update'")] string? rowVersion = null,
        [Description("Header name as it appears on the wire — required for 'create'")] string? name = null,
        [Description("Schema type: 'string', 'integer', 'number', 'boolean', 'array' or 'object' — required for 'create'")]
        string? schemaType = null,
        [Description("Whether the header is required. Defaults to false on create, unchanged on update.")] bool? required = null,
        [Description("Optional description")] string? description = null,
        [Description("Optional schema format (e.g. 'uuid', 'date-time')")] string? schemaFormat = null,
        [Description("Optional example value")] string? example = null,
        [Description("Optional default value")] string? defaultValue = null,
        [Description("Mark the header as deprecated. Defaults to false on create, unchanged on update.")] bool? isDeprecated = null,
        CancellationToken cancellationToken = default)
    {
        (_, long userId, long orgId) = HeaderPolicyTools.ResolveOrg(server, sessionStore, currentUser);

        // Case-insensitive matching as at spec and project level; unmatched actions fall to the
        // default below.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // name and schemaType go through RequiredText while the command's arguments are
                // built; the booleans default to false and no schema link is taken at this level.
                HeaderComponentDetailDto created = await mediator.Send(new CreateOrgHeaderComponentCommand(
                    orgId, McpToolHelper.RequiredText(name, "name", action),
                    McpToolHelper.RequiredText(schemaType, "schemaType", action),
                    required ?? false, description, schemaFormat, example, defaultValue, isDeprecated ?? false, userId),
                    cancellationToken);

                return Created(created);
            }

            case "update":
            {
                // componentId is taken before the row version, as at spec and project level.
                Guid componentGuid = McpToolHelper.RequiredGuid(componentId, "componentId", action);
                // Decodes the Base64 row version from the list or get tool into the bytes the
                // update command checks.
                byte[] expected = Convert.FromBase64String(
                    McpToolHelper.RequiredText(rowVersion, "rowVersion", action));

                // The current state is read so that arguments left null keep their stored values.
                HeaderComponentDetailDto current = await mediator.Send(
                    new GetOrgHeaderComponentByIdQuery(orgId, componentGuid), cancellationToken);

                // Each null argument falls back to the current value read above, the same merge as
                // at project level; the caller's decoded row version goes last.
                await mediator.Send(new UpdateOrgHeaderComponentCommand(
                    orgId, componentGuid, name ?? current.Name, schemaType ?? current.SchemaType,
                    required ?? current.Required, description ?? current.Description, schemaFormat ?? current.SchemaFormat,
                    example ?? current.Example, defaultValue ?? current.DefaultValue,
                    isDeprecated ?? current.IsDeprecated, userId, expected), cancellationToken);

                // The command returns no row version, so re-read for the new one.
                HeaderComponentDetailDto afterUpdate = await mediator.Send(
                    new GetOrgHeaderComponentByIdQuery(orgId, componentGuid), cancellationToken);
                // The re-read supplies both the id and the row version for the compact response.
                return Updated(afterUpdate.Id, afterUpdate.RowVersion);
            }

            // Deletion needs only the component id; no row version is decoded or checked here.
            case "delete":
            {
                Guid componentGuid = McpToolHelper.RequiredGuid(componentId, "componentId", action);
                // The user id travels with the delete command as it does with create and update.
                await mediator.Send(new DeleteOrgHeaderComponentCommand(orgId, componentGuid, userId),
                    cancellationToken);

                // Same response shape as delete_header_component, with the parsed Guid echoed
                // back.
                return JsonSerializer.Serialize(
                    new { status = "deleted", componentId = componentGuid }, McpToolHelper.JsonOptions);
            }

            // Lists all three actions, since this tool accepts delete as well.
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>Compact confirmation for a created component — its id, name and fresh row version.</summary>
    private static string Created(HeaderComponentDetailDto component) =>
        JsonSerializer.Serialize(
            new { status = "created", componentId = component.Id, component.Name, component.RowVersion },
            McpToolHelper.JsonOptions);

    /// <summary>Compact confirmation for an updated component — its id and post-update row version.</summary>
    private static string Updated(Guid id, string rowVersion) =>
        JsonSerializer.Serialize(
            new { status = "updated", componentId = id, rowVersion },
            McpToolHelper.JsonOptions);
}
