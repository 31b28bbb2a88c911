/*
 * Exposes the folders of an API specification version as MCP tools for listing, creating,
 * renaming, moving, deleting and reordering. Every tool takes the same path: it loads the caller's
 * session from the store through the server, requires a project context, resolves the user and
 * organization, and parses the string GUID arguments. It then sends one MediatR query or command
 * and serializes a small anonymous object with the shared JSON options. Nothing is kept between
 * calls apart from what the session store and current-user service hold. update_folder takes a
 * base64 row version and returns the new one, so repeated updates must chain the returned value.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Queries.GetFolders;
using Qualetro.Modules.ApiDesign.Application.Queries.GetFolderById;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateFolder;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateFolder;
using Qualetro.Modules.ApiDesign.Application.Commands.MoveFolder;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteFolder;
using Qualetro.Modules.ApiDesign.Application.Commands.ReorderFolders;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// The methods are static and hold no state. McpServer, the session store, the user service, the
/// mediator and the CancellationToken are bound by the MCP server, not supplied by the tool caller,
/// so only the described string parameters reach the caller's schema.
/// </summary>
[McpServerToolType]
public class FolderTools
{
    /// <summary>
    /// Has two modes: when folderId is given it returns one folder, otherwise it returns the whole
    /// folder list for the spec.
    /// </summary>
    [McpServerTool(Name = "list_folders"), Description("List the folder structure of an API specification. Each folder has a parentFolderId for hierarchical nesting. Pass folderId to get just that one, with its rowVersion for update_folder. Requires project context (call set_context first).")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListFolders(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Optional version ID (GUID) to filter folders by a specific version")] string? versionId = null,
        [Description("Optional public ID (GUID) of a single folder to return")] string? folderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Later lines read session.ProjectPublicId with a null-forgiving operator and .Value, so
        // they rely on this check having passed.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // The organization stored on the session takes precedence; the user's own organization is
        // only the fallback when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specPublicId = McpToolHelper.ParseGuid(specId, nameof(specId));
        // A null versionId stays null and is passed to the list query as "no version filter".
        var versionPublicId = versionId is not null ? McpToolHelper.ParseGuid(versionId, nameof(versionId)) : (Guid?)null;

        // The single-folder branch does not pass versionPublicId to its query, so a supplied
        // versionId has no effect here.
        if (folderId is not null)
        {
            var folder = await mediator.Send(new GetFolderByIdQuery(
                orgId, session.ProjectPublicId!.Value, specPublicId,
                McpToolHelper.ParseGuid(folderId, nameof(folderId)), userId), cancellationToken);
            // Wraps the query result as {"folder": ...}, so its fields are whatever the query's
            // result type serializes to.
            return JsonSerializer.Serialize(new { folder }, McpToolHelper.JsonOptions);
        }

        var result = await mediator.Send(new GetFoldersQuery(
            orgId, session.ProjectPublicId!.Value, specPublicId, versionPublicId, userId), cancellationToken);

        // Projects each item onto a fixed set of fields. total is the count of items returned, not
        // a separate server count: three folders give total 3.
        return JsonSerializer.Serialize(new
        {
            folders = result.Items.Select(f => new
            {
                id = f.Id, name = f.Name, icon = f.Icon, parentFolderId = f.ParentFolderId,
                sortOrder = f.SortOrder,
                endpointCount = f.EndpointCount, childFolderCount = f.ChildFolderCount,
                createdAt = f.CreatedAt, modifiedAt = f.ModifiedAt
            }),
            total = result.Items.Count
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "create_folder"), Description("Create a new folder in an API specification to organize endpoints. Supports nesting via parentFolderId. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> CreateFolder(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version to add the folder to")] string versionId,
        [Description("Folder name (e.g., 'Users', 'Authentication', 'Orders')")] string name,
        [Description("Icon for the folder (emoji or icon name)")] string? icon = null,
        [Description("Public ID (GUID) of the parent folder for nesting, or omit for top-level")] string? parentFolderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // A null parentFolderId is passed as null, which places the folder at the top level. A
        // non-null one must parse as a GUID.
        var folder = await mediator.Send(new CreateFolderCommand(
            orgId, session.ProjectPublicId!.Value,
            McpToolHelper.ParseGuid(specId, nameof(specId)),
            McpToolHelper.ParseGuid(versionId, nameof(versionId)),
            name, icon,
            parentFolderId is not null ? McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId)) : null,
            CreatorUserId: userId), cancellationToken);

        // The response carries no row version, so a caller that wants to update this folder next
        // must fetch it through list_folders with folderId.
        return JsonSerializer.Serialize(new
        {
            result = "created", id = folder.Id, name = folder.Name,
            icon = folder.Icon, parentFolderId = folder.ParentFolderId,
            createdAt = folder.CreatedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Requires all three IDs plus the row version, and the name and icon are both optional.
    /// </summary>
    [McpServerTool(Name = "update_folder"), Description("Rename a folder and/or change its icon. Omit name or icon to keep the current value. Requires the folder's rowVersion for optimistic concurrency control. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> UpdateFolder(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the folder belongs to")] string versionId,
        [Description("Public ID (GUID) of the folder to update")] string folderId,
        [Description("Base64-encoded row version of the folder (for concurrency control)")] string rowVersion,
        [Description("New folder name, or omit to keep the current name")] string? name = null,
        [Description("New icon (emoji or icon name), or omit to keep the current icon")] string? icon = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var folderGuid = McpToolHelper.ParseGuid(folderId, nameof(folderId));

        // Decoding happens before anything is sent, so malformed base64 ends the call with a
        // FormatException and no command runs.
        var bytes = Convert.FromBase64String(rowVersion);

        // A null name or icon is passed through unchanged. The command receives the decoded bytes
        // as the expected row version for its concurrency check.
        var result = await mediator.Send(new UpdateFolderCommand(
            orgId, session.ProjectPublicId!.Value,
            specGuid,
            versionGuid,
            folderGuid, name, icon,
            ModifierUserId: userId, ExpectedRowVersion: bytes), cancellationToken);

        // Returns the folder's new row version re-encoded as base64. The value sent in is stale
        // after a successful update, so the next update_folder call needs this one.
        return JsonSerializer.Serialize(new
        {
            result = "updated", folderId = folderGuid,
            rowVersion = Convert.ToBase64String(result.RowVersion)
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Moving requires only the folder and its optional new parent, and no row version is taken.
    /// </summary>
    [McpServerTool(Name = "move_folder"), Description("Move a folder under a new parent folder, or to the top level by omitting newParentFolderId. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> MoveFolder(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the folder belongs to")] string versionId,
        [Description("Public ID (GUID) of the folder to move")] string folderId,
        [Description("Public ID (GUID) of the new parent folder, or omit to move to the top level")] string? newParentFolderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var folderGuid = McpToolHelper.ParseGuid(folderId, nameof(folderId));
        // Leaving newParentFolderId null sends a null parent, which moves the folder to the top
        // level rather than leaving it where it is.
        var newParentGuid = newParentFolderId is not null
            ? McpToolHelper.ParseGuid(newParentFolderId, nameof(newParentFolderId))
            : (Guid?)null;

        // Any result of the command is discarded, and the response is built only from the parsed
        // inputs.
        await mediator.Send(new MoveFolderCommand(
            orgId, session.ProjectPublicId!.Value,
            specGuid,
            versionGuid,
            folderGuid, NewParentFolderPublicId: newParentGuid, ModifierUserId: userId), cancellationToken);

        // Echoes the parsed IDs back, not values read from storage.
        return JsonSerializer.Serialize(new
        {
            result = "moved", folderId = folderGuid, newParentFolderId = newParentGuid
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike the other write tools, this one is gated by specs:delete instead of specs:write.
    /// </summary>
    [McpServerTool(Name = "delete_folder"), Description("Delete a folder (soft delete). Nested subfolders are also removed; endpoints inside become ungrouped. Requires project context.")]
    [RequireMcpPermission("specs:delete")]
    public static async Task<string> DeleteFolder(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the folder belongs to")] string versionId,
        [Description("Public ID (GUID) of the folder to delete")] string folderId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var folderGuid = McpToolHelper.ParseGuid(folderId, nameof(folderId));

        // The response below does not report which subfolders or endpoints were affected; it only
        // echoes the deleted folder's ID.
        await mediator.Send(new DeleteFolderCommand(
            orgId, session.ProjectPublicId!.Value,
            specGuid,
            versionGuid,
            folderGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            result = "deleted", folderId = folderGuid
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The caller passes the full list of sibling IDs in the intended order, plus the parent whose
    /// children they are.
    /// </summary>
    [McpServerTool(Name = "reorder_folders"), Description("Set the display order of folders under one parent. Pass every folder ID at that level in the order you want; omit parentFolderId to order the root-level folders. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ReorderFolders(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("Folder IDs (GUIDs) in the desired order, comma-separated. All of them must sit under the same parent.")] string folderIds,
        [Description("Public ID (GUID) of the parent folder; omit for the root level")] string? parentFolderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var parentGuid = parentFolderId is not null
            ? McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId))
            : (Guid?)null;

        // Splits on commas, trimming each piece and dropping empty ones, so stray spaces and extra
        // commas are tolerated. For example, "a, b,,c," yields three entries. Each piece is parsed
        // under the name folderIds, so any parse failure refers to the whole list.
        var ordered = folderIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => McpToolHelper.ParseGuid(id, nameof(folderIds)))
            .ToList();
        // Input made only of commas or whitespace, or an empty string, yields zero IDs and is
        // rejected here before any command is sent.
        if (ordered.Count == 0)
        {
            throw new McpContextException("folderIds must contain at least one ID.");
        }

        // The list is sent in the caller's order, and duplicates are not removed at this level.
        await mediator.Send(new ReorderFoldersCommand(
            orgId, session.ProjectPublicId!.Value,
            specGuid,
            versionGuid,
            ParentFolderPublicId: parentGuid, FolderPublicIds: ordered, ModifierUserId: userId), cancellationToken);

        // count is the number of IDs parsed from the input, not a count confirmed by the command.
        return JsonSerializer.Serialize(new
        {
            result = "reordered", count = ordered.Count, parentFolderId = parentGuid
        }, McpToolHelper.JsonOptions);
    }
}
