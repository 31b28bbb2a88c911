/*
 * Exposes MCP tools that run seeds, inspect, restore and delete data snapshots, and list and edit
 * the test suite and scenario folder trees. Every tool follows the same path: it resolves the
 * session, requires project context, takes the organization from the session or else the current
 * user, parses Guid arguments, sends one MediatR command or query and serializes an anonymous
 * projection of the result with the shared JSON options. RequireProjectContext has to run before
 * ProjectPublicId is read with the null-forgiving operator. The folder tools parse folderType
 * first and then send either the suite or the scenario variant of each command.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.CreateScenarioFolder;
using Qualetro.Modules.Testing.Application.Commands.CreateTestSuiteFolder;
using Qualetro.Modules.Testing.Application.Commands.DeleteScenarioFolder;
using Qualetro.Modules.Testing.Application.Commands.DeleteSnapshot;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestSuiteFolder;
using Qualetro.Modules.Testing.Application.Commands.DryRunSeed;
using Qualetro.Modules.Testing.Application.Commands.MoveScenarioFolder;
using Qualetro.Modules.Testing.Application.Commands.MoveTestSuiteFolder;
using Qualetro.Modules.Testing.Application.Commands.ReorderScenarioFolders;
using Qualetro.Modules.Testing.Application.Commands.ReorderTestSuiteFolders;
using Qualetro.Modules.Testing.Application.Commands.RestoreSnapshot;
using Qualetro.Modules.Testing.Application.Commands.RunSeed;
using Qualetro.Modules.Testing.Application.Commands.UpdateScenarioFolder;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestSuiteFolder;
using Qualetro.Modules.Testing.Application.Queries.GetScenarioFolders;
using Qualetro.Modules.Testing.Application.Queries.GetSnapshotById;
using Qualetro.Modules.Testing.Application.Queries.GetSnapshots;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteFolders;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Testing tools for MCP: running seeds, data snapshots and the folder trees
/// of test suites and scenarios. Requires an MCP session with project context;
/// see McpToolHelper.GetSession.
/// </summary>
public partial class TestingTools
{
    /// <summary>
    /// The seed tool is gated on tests:execute rather than tests:write, so keys that can only edit
    /// seeds cannot run them.
    /// </summary>
    [McpServerTool(Name = "run_seed"), Description(
        "Execute a seed's request sequence. With dryRun the steps are resolved and reported " +
        "without a single request being sent — do that first against an environment you do not own. " +
        "phase picks the pre-run sequence (set up data) or the post-run one (tear it down). " +
        "Separate from manage_seed because running needs tests:execute while editing needs " +
        "tests:write, and a key may hold one without the other. Requires project context.")]
    [RequireMcpPermission("tests:execute")]
    public static async Task<string> RunSeed(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the seed")]
        string seedId,
        [Description("Which sequence to execute: 'pre' (default) or 'post'")]
        string phase = "pre",
        [Description("Resolve and report the steps without sending any request. Defaults to false.")]
        bool dryRun = false,
        [Description("Public Id (Guid) of the environment to run against. Omit for the project default.")]
        string? environmentId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This check must come before the ProjectPublicId!.Value read below, because that read
        // assumes the session already has a project.
        session.RequireProjectContext();
        // The ?? operator short-circuits, so the current user's organization is looked up only
        // when the session carries none, and GetRequiredOrganizationId is not called at all
        // otherwise.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var projectPublicId = session.ProjectPublicId!.Value;
        // All arguments are parsed here, before any command is sent, so a malformed seedId, phase
        // or environmentId fails the call without touching the seed.
        var seedGuid = McpToolHelper.ParseGuid(seedId, nameof(seedId));
        // The phase match is case-insensitive, so "PRE" and "Post" are accepted, while any other
        // text, such as "setup", throws McpContextException.
        var seedPhase = ParseSeedPhase(phase);
        // Only a null environmentId skips parsing and reaches both commands as a null Guid. Any
        // non-null string, including an empty one, goes through ParseGuid.
        var environmentGuid = environmentId is null
            ? (Guid?)null
            : McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        // The dry-run branch returns early, so RunSeedCommand is sent only when dryRun is false
        // and the two commands are never both sent.
        if (dryRun)
        {
            var dryRunResult = await mediator.Send(new DryRunSeedCommand(
                organizationId, projectPublicId, seedGuid, environmentGuid, seedPhase, userId), cancellationToken);

            // A dry run reports "valid" or "invalid" from IsValid and passes the planned calls,
            // errors and warnings through unchanged.
            return JsonSerializer.Serialize(new
            {
                Status = dryRunResult.IsValid ? "valid" : "invalid",
                dryRunResult.PlannedCalls,
                dryRunResult.Errors,
                dryRunResult.Warnings
            }, McpToolHelper.JsonOptions);
        }

        var result = await mediator.Send(new RunSeedCommand(
            organizationId, projectPublicId, seedGuid, environmentGuid, seedPhase, userId), cancellationToken);

        // Status is "succeeded" or "failed" from result.Success. Each step is cut down to order,
        // success, status code, resolved method, resolved URL and error before it is returned.
        return JsonSerializer.Serialize(new
        {
            Status = result.Success ? "succeeded" : "failed",
            result.ElapsedMilliseconds,
            result.Error,
            result.CapturedVariables,
            StepResults = result.StepResults.Select(s => new
            {
                s.Order, s.Success, s.StatusCode, s.ResolvedMethod, s.ResolvedUrl, s.Error
            })
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The tool has two modes: with snapshotId it returns one snapshot with its resources, and
    /// without it returns a paged summary list.
    /// </summary>
    [McpServerTool(Name = "list_snapshots"), Description(
        "List the project's data snapshots — recorded resource states that can be restored " +
        "to return an environment to a known point. Pass snapshotId to get one snapshot " +
        "with its recorded resources. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListSnapshots(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of a single snapshot. When given, returns its recorded resources.")]
        string? snapshotId = null,
        [Description("Number of snapshots to skip (for pagination, default 0)")]
        int skip = 0,
        [Description("Number of snapshots to return (default 100, max 100)")]
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectPublicId = session.ProjectPublicId!.Value;

        // When snapshotId is given, skip and take are ignored and no list query is sent.
        if (snapshotId is not null)
        {
            var detail = await mediator.Send(new GetSnapshotByIdQuery(
                organizationId, projectPublicId, McpToolHelper.ParseGuid(snapshotId, nameof(snapshotId))),
                cancellationToken);

            // The detail view includes the full Resources collection and BaseSeedId, which the
            // list view below leaves out.
            return JsonSerializer.Serialize(new
            {
                Snapshot = new
                {
                    detail.Id, detail.Name, detail.Description, detail.Type,
                    detail.EnvironmentId, detail.BaseSeedId,
                    Resources = detail.Resources,
                    detail.Warnings, detail.LastRestoredAt
                }
            }, McpToolHelper.JsonOptions);
        }

        // Clamping keeps take between 1 and 100, so take=0 becomes 1 and take=500 becomes 100. The
        // response echoes the clamped value, so the caller sees the page size that was actually
        // used.
        take = Math.Clamp(take, 1, 100);
        var result = await mediator.Send(new GetSnapshotsQuery(organizationId, projectPublicId, skip, take), cancellationToken);

        // List items carry ResourceCount instead of the resources themselves, which keeps each
        // page small.
        return JsonSerializer.Serialize(new
        {
            Items = result.Items.Select(s => new
            {
                s.Id, s.Name, s.Description, s.Type, s.EnvironmentId,
                s.ResourceCount, s.LastRestoredAt
            }),
            result.TotalCount, skip, take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Restore is gated on tests:execute because it changes environment data, while deleting the
    /// record needs tests:write.
    /// </summary>
    [McpServerTool(Name = "restore_snapshot"), Description(
        "Restore a data snapshot: run its cleanup steps and re-seed. This CHANGES data in the " +
        "target environment and cannot be undone. Separate from delete_snapshot because restoring " +
        "needs tests:execute while deleting the record needs tests:write. Requires project context.")]
    [RequireMcpPermission("tests:execute")]
    public static async Task<string> RestoreSnapshot(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the snapshot")]
        string snapshotId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // The snapshot id is parsed inline as the command is built, so an invalid id throws after
        // the user id is resolved but before anything is sent.
        var result = await mediator.Send(new RestoreSnapshotCommand(
            organizationId, session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(snapshotId, nameof(snapshotId)), userId),
            cancellationToken);

        // Status is "restored" or "failed" from result.Success. Each cleanup step is cut down to
        // order, method, URL, success, status code and error.
        return JsonSerializer.Serialize(new
        {
            Status = result.Success ? "restored" : "failed",
            result.Phase,
            result.ElapsedMilliseconds,
            result.Error,
            result.Warnings,
            CleanupResults = result.CleanupResults.Select(c => new
            {
                c.Order, c.Method, c.Url, c.Success, c.StatusCode, c.Error
            })
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "delete_snapshot"), Description(
        "Delete a snapshot record. The recorded resources in the environment are left alone — " +
        "this only removes the snapshot itself. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> DeleteSnapshot(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the snapshot")]
        string snapshotId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        // The snapshot id is parsed into a variable because the response echoes it after the
        // command completes.
        var snapshotGuid = McpToolHelper.ParseGuid(snapshotId, nameof(snapshotId));

        await mediator.Send(new DeleteSnapshotCommand(
            organizationId, session.ProjectPublicId!.Value, snapshotGuid, userId), cancellationToken);

        // "deleted" is returned only if Send completes without throwing, and it echoes the parsed
        // Guid, not the raw input string.
        return JsonSerializer.Serialize(new { Status = "deleted", SnapshotId = snapshotGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Builds an anonymous view of a fixture with nine fields, including the raw content and
    /// RowVersion.
    /// </summary>
    private static object FixtureView(FixtureDetailDto fixture) => new
    {
        fixture.Id, fixture.Name, fixture.Description, fixture.Format, fixture.ContentRaw,
        fixture.VersionNumber, fixture.EntryCount, fixture.Tags, fixture.RowVersion
    };

    /// <summary>
    /// Builds an anonymous view of a seed with both step sequences, its stop-on-error and timeout
    /// settings, and RowVersion.
    /// </summary>
    private static object SeedView(SeedDetailDto seed) => new
    {
        seed.Id, seed.Name, seed.Description, seed.StopOnError, seed.TimeoutSeconds,
        seed.PreRunSteps, seed.PostRunSteps, seed.RowVersion
    };

    /// <summary>
    /// The input is lowered with ToLowerInvariant before matching, so the result does not depend on
    /// the server culture. The error message quotes the original input as given.
    /// </summary>
    private static SeedRunPhase ParseSeedPhase(string phase) => phase.ToLowerInvariant() switch
    {
        "pre" => SeedRunPhase.Pre,
        "post" => SeedRunPhase.Post,
        _ => throw new McpContextException($"Invalid phase '{phase}'. Use 'pre' or 'post'.")
    };

    /// <summary>
    /// Both trees come back as a flat list in which each entry carries ParentFolderId, so a caller
    /// rebuilds the hierarchy from those links.
    /// </summary>
    [McpServerTool(Name = "list_test_folders"), Description(
        "List the folders of the active project's test suite tree or scenario tree, flat with " +
        "parentFolderId per entry. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListTestFolders(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Which tree: 'suite' (default) for test suite folders, 'scenario' for scenario folders")]
        string folderType = "suite",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectPublicId = session.ProjectPublicId!.Value;

        // Only Suite selects the suite query. Every other folder type returned by
        // ParseFolderType takes the scenario path.
        if (ParseFolderType(folderType) == TestFolderType.Suite)
        {
            // Suite entries carry SuiteCount, and scenario entries below carry ScenarioCount;
            // otherwise both projections have the same shape.
            var suites = await mediator.Send(new GetTestSuiteFoldersQuery(organizationId, projectPublicId), cancellationToken);
            return JsonSerializer.Serialize(new
            {
                Type = "suite",
                Items = suites.Items.Select(f => new { f.Id, f.Name, f.Icon, f.ParentFolderId, f.SortOrder, f.SuiteCount }),
                suites.TotalCount
            }, McpToolHelper.JsonOptions);
        }

        // The response Type is a fixed string, "suite" or "scenario", chosen by the branch, not
        // the raw folderType the caller passed.
        var scenarios = await mediator.Send(new GetScenarioFoldersQuery(organizationId, projectPublicId), cancellationToken);
        return JsonSerializer.Serialize(new
        {
            Type = "scenario",
            Items = scenarios.Items.Select(f => new { f.Id, f.Name, f.Icon, f.ParentFolderId, f.SortOrder, f.ScenarioCount }),
            scenarios.TotalCount
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "manage_test_folder"), Description(
        "Create, rename, delete, move or reorder a folder in the test suite tree or the scenario tree. " +
        "folderType selects the tree — both work identically. action: 'create' (needs name), " +
        "'update' (needs folderId; omit name or icon to keep it), 'delete' (needs folderId), 'move' (needs folderId; " +
        "omit parentFolderId to move to the root), 'reorder' (needs folderIds in the desired order, and parentFolderId " +
        "to reorder inside a folder rather than at the root). Get ids from list_test_folders. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageTestFolder(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete', 'move' or 'reorder'")]
        string action,
        [Description("Which tree: 'suite' (default) or 'scenario'")]
        string folderType = "suite",
        [Description("Public Id (Guid) of the folder. Required for 'update', 'delete' and 'move'.")]
        string? folderId = null,
        [Description("Folder name. Required for 'create'.")]
        string? name = null,
        [Description("Optional icon name for the folder")]
        string? icon = null,
        [Description("Public Id (Guid) of the parent folder. On 'create' and 'move' omit it for the root level; on 'reorder' it selects which level is being ordered.")]
        string? parentFolderId = null,
        [Description("Comma-separated folder Ids in the desired order. Required for 'reorder'.")]
        string? folderIds = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var projectPublicId = session.ProjectPublicId!.Value;
        // folderType and parentFolderId are parsed before the action switch, so an invalid value
        // fails every action, including update and delete, which never use the parent.
        var type = ParseFolderType(folderType);
        var parent = parentFolderId is null ? (Guid?)null : McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId));

        // Actions are matched case-insensitively, so "Create" and "REORDER" are accepted.
        switch (action.ToLowerInvariant())
        {
            case "create":
                {
                    // RequiredText receives the action name, which lets its error name the action
                    // that needs the argument.
                    var createName = McpToolHelper.RequiredText(name, nameof(name), "create");
                    // Both branches pass the command result through Describe and take a pair back:
                    // the first element is reported as the folder id and the second as its name.
                    var (created, createdName) = type == TestFolderType.Suite
                        ? Describe(await mediator.Send(new CreateTestSuiteFolderCommand(organizationId, projectPublicId, createName, icon, parent, userId), cancellationToken))
                        : Describe(await mediator.Send(new CreateScenarioFolderCommand(organizationId, projectPublicId, createName, icon, parent, userId), cancellationToken));
                    return SerializeFolder("created", type, created, createdName);
                }

            case "update":
                {
                    // name and icon are passed to the update commands exactly as given, including
                    // null.
                    var id = McpToolHelper.RequiredGuid(folderId, nameof(folderId), "update");
                    // The id from Describe is discarded here, and the response echoes the
                    // requested folder id together with the name the command returned.
                    var (_, updatedName) = type == TestFolderType.Suite
                        ? Describe(await mediator.Send(new UpdateTestSuiteFolderCommand(organizationId, projectPublicId, id, name, icon, userId), cancellationToken))
                        : Describe(await mediator.Send(new UpdateScenarioFolderCommand(organizationId, projectPublicId, id, name, icon, userId), cancellationToken));
                    return SerializeFolder("updated", type, id, updatedName);
                }

            case "delete":
                {
                    var id = McpToolHelper.RequiredGuid(folderId, nameof(folderId), "delete");
                    if (type == TestFolderType.Suite)
                        await mediator.Send(new DeleteTestSuiteFolderCommand(organizationId, projectPublicId, id, userId), cancellationToken);
                    else
                        await mediator.Send(new DeleteScenarioFolderCommand(organizationId, projectPublicId, id, userId), cancellationToken);
                    // Delete and move report no name, so they pass null to SerializeFolder.
                    return SerializeFolder("deleted", type, id, null);
                }

            case "move":
                {
                    // For a move, a null parent from the earlier parse goes to both move commands
                    // unchanged.
                    var id = McpToolHelper.RequiredGuid(folderId, nameof(folderId), "move");
                    if (type == TestFolderType.Suite)
                        await mediator.Send(new MoveTestSuiteFolderCommand(organizationId, projectPublicId, id, parent, userId), cancellationToken);
                    else
                        await mediator.Send(new MoveScenarioFolderCommand(organizationId, projectPublicId, id, parent, userId), cancellationToken);
                    return SerializeFolder("moved", type, id, null);
                }

            case "reorder":
                {
                    // folderIds must be present before it is split into Guids, so a missing list
                    // fails on the presence check before any parsing happens.
                    var ids = McpToolHelper.ParseGuidList(McpToolHelper.RequiredText(folderIds, nameof(folderIds), "reorder"), nameof(folderIds));
                    if (type == TestFolderType.Suite)
                        await mediator.Send(new ReorderTestSuiteFoldersCommand(organizationId, projectPublicId, parent, ids, userId), cancellationToken);
                    else
                        await mediator.Send(new ReorderScenarioFoldersCommand(organizationId, projectPublicId, parent, ids, userId), cancellationToken);
                    // Reorder does not use SerializeFolder. It reports the number of parsed ids
                    // instead, so "a,b,c" gives Count 3.
                    return JsonSerializer.Serialize(new { Status = "reordered", Type = type, Count = ids.Count }, McpToolHelper.JsonOptions);
                }

            default:
                // An unknown action is rejected only after folderType and parentFolderId have been
                // parsed, so an invalid folderType is reported first.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete', 'move' or 'reorder'.");
        }
    }
}
