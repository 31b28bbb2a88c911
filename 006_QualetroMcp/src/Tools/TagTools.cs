/*
 * Exposes endpoint-tag operations of an API specification as MCP tools. Each tool is a static
 * method that turns the client's string arguments into a MediatR query or command and returns the
 * outcome as a JSON string. Every tool runs the same sequence: fetch the session from the store,
 * require project context, resolve the organization, parse the GUID arguments, then send the
 * request with the caller's cancellation token. Write tools also put the current user's ID on the
 * command. The private helpers at the end parse comma-separated ID and name lists and the JSON
 * assignment array, and shape tag DTOs into one common anonymous JSON object.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Mcp;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkSetEndpointTags;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkUpdateTags;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpointTag;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpointTag;
using Qualetro.Modules.ApiDesign.Application.Commands.GenerateTagsFromPaths;
using Qualetro.Modules.ApiDesign.Application.Commands.ReorderEndpointTags;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpointTag;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointTagById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointTags;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Endpoint tags for the specs:* tools:
/// list_tags / get_tag / create_tag / update_tag_description / delete_tag /
/// reorder_tags, plus generate_tags_from_paths and the per-endpoint tag
/// assignment commands.
/// </summary>
[McpServerToolType]
public class TagTools
{
    /// <summary>
    /// Read-only listing. Only a null versionId means "no version filter"; any other value, even an
    /// empty string, goes through ParseGuid. The response wraps the tag array together with the
    /// query's TotalCount.
    /// </summary>
    [McpServerTool(Name = "list_tags")]
    [Description("List the endpoint tags of an API specification, including their Markdown descriptions and display order. Tag descriptions are exported as root-level OpenAPI tags and shown in the documentation portal. Requires project context (call set_context first).")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListTags(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter tags by a specific version")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Project context is checked before ProjectPublicId is read below. The null-forgiving
        // operator there only silences the compiler, and .Value on a null Guid? would throw
        // InvalidOperationException.
        session.RequireProjectContext();

        // The session's organization wins; the current user's organization is consulted only when
        // the session has none.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = versionId is null ? (Guid?)null : McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var result = await mediator.Send(
            new GetEndpointTagsQuery(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid),
            cancellationToken);

        // Builds the same field set as Project, but inline. rowVersion is included so a client can
        // pass it back to update_tag_description.
        var dtos = result.Items.Select(t => new
        {
            id = t.Id,
            name = t.Name,
            description = t.Description,
            order = t.Order,
            icon = t.Icon,
            endpointCount = t.EndpointCount,
            rowVersion = t.RowVersion
        });

        return JsonSerializer.Serialize(new { tags = dtos, totalCount = result.TotalCount }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_tag")]
    [Description("Get a single endpoint tag with its description, icon, display order and endpoint count. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetTag(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the tag")] string tagId,
        [Description("Optional version ID (GUID) the tag belongs to")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var tagGuid = McpToolHelper.ParseGuid(tagId, nameof(tagId));
        var versionGuid = versionId is null ? (Guid?)null : McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var tag = await mediator.Send(
            new GetEndpointTagByIdQuery(organizationId, session.ProjectPublicId!.Value, specGuid, tagGuid, versionGuid),
            cancellationToken);

        // Project shapes the single DTO exactly like one item of list_tags, so both tools return
        // the same fields for a tag.
        return JsonSerializer.Serialize(Project(tag), McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike list_tags and get_tag, versionId is required here, because a tag is created inside
    /// one specific spec version.
    /// </summary>
    [McpServerTool(Name = "create_tag")]
    [Description("Create an endpoint tag in a spec version. Tags group endpoints in the designer and become root-level OpenAPI tags on export; the description is rendered on the tag's documentation portal pages. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> CreateTag(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version to add the tag to")] string versionId,
        [Description("Tag name (e.g. 'Users', 'Billing') — this is what endpoints reference")] string name,
        [Description("Optional Markdown description (CommonMark; ```mermaid fences supported)")] string? description = null,
        [Description("Optional icon (emoji or icon name)")] string? icon = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // Write tools record the acting user on the command; the read tools above never ask for a
        // user ID.
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var tag = await mediator.Send(
            new CreateEndpointTagCommand(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid,
                name, description, icon, userId),
            cancellationToken);

        // Echoes the order and rowVersion returned by the command. This lets the client chain an
        // update_tag_description call without a list_tags round trip.
        return JsonSerializer.Serialize(
            new { action = "created", id = tag.Id, name = tag.Name, description = tag.Description,
                  icon = tag.Icon, order = tag.Order, rowVersion = tag.RowVersion },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// name, description and icon are forwarded to the command unchanged, as null when omitted.
    /// rowVersion is mandatory because the update is concurrency-checked.
    /// </summary>
    [McpServerTool(Name = "update_tag_description")]
    [Description("Update an endpoint tag: its Markdown description, and since E213-011 also its name and icon. Omit a field to keep the current value. The description becomes the root-level OpenAPI tag description on export/publish and is rendered on the tag's documentation portal pages (CommonMark, ```mermaid fences supported). Renaming a tag also updates the endpoints that carry it. Get the tag's id and rowVersion from list_tags. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> UpdateTagDescription(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the tag belongs to")] string versionId,
        [Description("Public ID (GUID) of the tag to update")] string tagId,
        [Description("Base64-encoded row version of the tag (for concurrency control)")] string rowVersion,
        [Description("New Markdown description (CommonMark; ```mermaid fences supported), or omit to keep the current description")] string? description = null,
        [Description("New tag name, or omit to keep the current name")] string? name = null,
        [Description("New icon (emoji or icon name), or omit to keep the current icon")] string? icon = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var tagGuid = McpToolHelper.ParseGuid(tagId, nameof(tagId));
        // Convert.FromBase64String throws FormatException on malformed text, before any command is
        // sent. The decoded bytes travel with the command as the concurrency token.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        var result = await mediator.Send(
            new UpdateEndpointTagCommand(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid, tagGuid, name, description, icon, userId, rowVersionBytes),
            cancellationToken);

        // id echoes the parsed input GUID, while name and rowVersion come from the result. The
        // fresh rowVersion is what the next update call must send.
        return JsonSerializer.Serialize(new { action = "updated", id = tagGuid, name = result.Name, rowVersion = result.RowVersion }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// This is the only tool here that requires specs:delete rather than specs:write.
    /// </summary>
    [McpServerTool(Name = "delete_tag")]
    [Description("Delete an endpoint tag from a spec version. Endpoints carrying the tag lose it; the endpoints themselves are untouched. Requires project context.")]
    [RequireMcpPermission("specs:delete")]
    public static async Task<string> DeleteTag(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the tag belongs to")] string versionId,
        [Description("Public ID (GUID) of the tag to delete")] string tagId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var tagGuid = McpToolHelper.ParseGuid(tagId, nameof(tagId));

        await mediator.Send(
            new DeleteEndpointTagCommand(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid,
                tagGuid, userId),
            cancellationToken);

        // The command's result is not used; the response only echoes the parsed tag ID.
        return JsonSerializer.Serialize(new { action = "deleted", id = tagGuid }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "reorder_tags")]
    [Description("Set the display order of a version's endpoint tags. Pass every tag ID in the order you want — the order drives the designer tree and the documentation portal navigation. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ReorderTags(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("Tag IDs (GUIDs) in the desired display order, comma-separated")] string tagIds,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // ParseGuidList rejects a list that is empty after trimming, so at least one ID reaches
        // the command. Duplicates are not removed here.
        var ordered = ParseGuidList(tagIds, nameof(tagIds));

        await mediator.Send(
            new ReorderEndpointTagsCommand(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid,
                ordered, userId),
            cancellationToken);

        // count is the number of IDs parsed, not a number confirmed by the command. For example,
        // "g1, g2,,g3" gives 3, because the blank entry is dropped.
        return JsonSerializer.Serialize(new { action = "reordered", count = ordered.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "generate_tags_from_paths")]
    [Description("Derive tags from the endpoint paths of a version and assign them — '/users/{id}' becomes 'users'. Useful right after importing a spec that has no tags. Existing tags are kept. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> GenerateTagsFromPaths(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version to generate tags for")] string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var result = await mediator.Send(
            new GenerateTagsFromPathsCommand(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid,
                userId),
            cancellationToken);

        // Project is passed to Select as a method group, so each generated tag has the same JSON
        // shape as in get_tag.
        return JsonSerializer.Serialize(
            new { action = "generated", tags = result.Items.Select(Project), totalCount = result.TotalCount },
            McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "set_endpoint_tags")]
    [Description("Replace the tag list of one or more endpoints. Each item names an endpoint and the exact set of tag names it should carry afterwards — tags not listed are removed from that endpoint. Use bulk_update_tags to add or remove without replacing. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> SetEndpointTags(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("JSON array of assignments: [{\"endpointId\":\"<guid>\",\"tags\":[\"Users\",\"Admin\"]}]. An empty tags array clears that endpoint's tags.")] string assignmentsJson,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // Assignment parsing runs only after the session, context and ID checks have passed. A
        // malformed array is therefore reported only once those succeed.
        var assignments = ParseAssignments(assignmentsJson);

        await mediator.Send(
            new BulkSetEndpointTagsCommand(organizationId, session.ProjectPublicId!.Value, specGuid, versionGuid,
                assignments, userId),
            cancellationToken);

        // endpoints counts the parsed assignment items, so an endpoint listed twice is counted
        // twice.
        return JsonSerializer.Serialize(new { action = "updated", endpoints = assignments.Length },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike set_endpoint_tags, this tool takes no versionId; the command is addressed by spec and
    /// endpoint IDs only.
    /// </summary>
    [McpServerTool(Name = "bulk_update_tags")]
    [Description("Add and/or remove tags across many endpoints at once, leaving their other tags alone. Give tagsToAdd, tagsToRemove or both. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> BulkUpdateTags(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Endpoint IDs (GUIDs) to change, comma-separated")] string endpointIds,
        [Description("Tag names to add, comma-separated (optional)")] string? tagsToAdd = null,
        [Description("Tag names to remove, comma-separated (optional)")] string? tagsToRemove = null,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the session lookup, so this argument error surfaces even without
        // project context. Whitespace-only values count as absent. A value such as "," still
        // passes here, and SplitNames then turns it into an empty array rather than null.
        if (string.IsNullOrWhiteSpace(tagsToAdd) && string.IsNullOrWhiteSpace(tagsToRemove))
        {
            throw new McpContextException("Provide tagsToAdd, tagsToRemove, or both.");
        }

        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // endpoints.Length in the response counts these parsed IDs, duplicates included.
        var endpoints = ParseGuidList(endpointIds, nameof(endpointIds)).ToArray();

        // An omitted or blank name list reaches the command as null, not as an empty array.
        await mediator.Send(
            new BulkUpdateTagsCommand(organizationId, session.ProjectPublicId!.Value, specGuid, endpoints,
                SplitNames(tagsToAdd), SplitNames(tagsToRemove), userId),
            cancellationToken);

        return JsonSerializer.Serialize(new { action = "updated", endpoints = endpoints.Length },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Shared JSON shape for tag DTOs. The return type is object because the value is an anonymous
    /// type; JsonSerializer.Serialize with an object-typed value serializes the runtime type, so
    /// all the fields are still written.
    /// </summary>
    private static object Project(EndpointTagDto tag)
    {
        return new
        {
            id = tag.Id,
            name = tag.Name,
            description = tag.Description,
            order = tag.Order,
            icon = tag.Icon,
            endpointCount = tag.EndpointCount,
            rowVersion = tag.RowVersion
        };
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones before parsing. For example, " g1 ,
    /// ,g2" yields two GUIDs, while " , ," yields none and is rejected. Every ParseGuid call
    /// receives paramName, not the entry's position.
    /// </summary>
    private static List<Guid> ParseGuidList(string value, string paramName)
    {
        var guids = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => McpToolHelper.ParseGuid(p, paramName))
            .ToList();
        // A list that is empty after filtering throws McpContextException instead of sending an
        // empty list to the command.
        if (guids.Count == 0)
        {
            throw new McpContextException($"{paramName} must contain at least one ID.");
        }

        return guids;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input. Otherwise it does the same
    /// split-and-trim as ParseGuidList but without a non-empty check, so " , " produces an empty
    /// array.
    /// </summary>
    private static string[]? SplitNames(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Deserializes the assignment array and maps each item to an EndpointTagSet. Only
    /// JsonException is translated: its message is appended to a usage hint, so the caller sees
    /// both the expected shape and the parser's complaint.
    /// </summary>
    private static EndpointTagSet[] ParseAssignments(string json)
    {
        List<AssignmentInput>? assignments;
        try
        {
            assignments = JsonSerializer.Deserialize<List<AssignmentInput>>(json, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new McpContextException(
                "assignmentsJson must be a JSON array like [{\"endpointId\":\"<guid>\",\"tags\":[\"Users\"]}]. " + ex.Message);
        }

        // The literal JSON null deserializes to a null list and "[]" to an empty one; both are
        // rejected here with the same message.
        if (assignments is null || assignments.Count == 0)
        {
            throw new McpContextException("assignmentsJson must contain at least one endpoint.");
        }

        // A missing or null tags property becomes an empty array, which, per the tool description,
        // clears that endpoint's tags. Every endpoint ID is parsed under the name endpointId, so
        // an error does not say which item failed.
        return assignments
            .Select(a => new EndpointTagSet(McpToolHelper.ParseGuid(a.EndpointId, "endpointId"), a.Tags ?? Array.Empty<string>()))
            .ToArray();
    }

    /// <summary>
    /// Wire shape of one assignment item. System.Text.Json binds it through the record's positional
    /// constructor, and Tags is nullable so an item may leave it out.
    /// </summary>
    private sealed record AssignmentInput(string EndpointId, string[]? Tags);
}
