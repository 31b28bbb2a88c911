/*
 * Exposes organization fixtures, project fixture imports, fixture usage and versions, and project
 * seeds as MCP tool methods that a client calls by name. Each method loads the caller's session
 * and checks it for organization or project context. It then takes the organization id from the
 * session, or from the current user if the session has none. It turns the string arguments into a
 * MediatR command or query and serializes the handler's result to a JSON string with the shared
 * JSON options. Multi-action tools switch on a case-insensitive action or view string and throw
 * McpContextException for any other value. The update actions read the stored entity first and
 * fill omitted arguments from it, so a partial edit still sends a complete command.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.CreateOrgFixture;
using Qualetro.Modules.Testing.Application.Commands.DeleteOrgFixture;
using Qualetro.Modules.Testing.Application.Commands.DeleteSeed;
using Qualetro.Modules.Testing.Application.Commands.ImportOrgFixture;
using Qualetro.Modules.Testing.Application.Commands.RemoveFixtureImport;
using Qualetro.Modules.Testing.Application.Commands.RestoreFixtureVersion;
using Qualetro.Modules.Testing.Application.Commands.UpdateOrgFixtureContent;
using Qualetro.Modules.Testing.Application.Commands.UpdateOrgFixtureMetadata;
using Qualetro.Modules.Testing.Application.Commands.UpdateSeed;
using Qualetro.Modules.Testing.Application.Queries.GetFixtureUsedBy;
using Qualetro.Modules.Testing.Application.Queries.GetFixtureVersions;
using Qualetro.Modules.Testing.Application.Queries.GetOrgFixtureById;
using Qualetro.Modules.Testing.Application.Queries.GetProjectFixtureImports;
using Qualetro.Modules.Testing.Application.Queries.GetSeedById;
using Qualetro.Modules.Testing.Application.Queries.GetSeeds;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP server tools for project test assets: fixtures and seeds.
/// </summary>
public partial class TestingTools
{
    /// <summary>
    /// One tool serves four fixture actions, so the single permission attribute gates creating,
    /// editing and deleting alike. Arguments that an action does not use are ignored; for example,
    /// name and tags have no effect on 'update_content'.
    /// </summary>
    [McpServerTool(Name = "manage_org_fixture")]
    [Description(
        "Create, edit or delete an organization-wide fixture. " +
        "action: 'create' (needs name, format and content), 'update_content' " +
        "(needs fixtureId and content — creates a new version), 'update_metadata' " +
        "(needs fixtureId; name, description and tags, omitted fields keep their " +
        "value), 'delete' (needs fixtureId). Content and metadata are two actions " +
        "because the backend versions the content and leaves the metadata alone. " +
        "Requires the org:manage-governance permission.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgFixture(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update_content', 'update_metadata' or 'delete'")] string action,
        [Description("Public Id (Guid) of the fixture. Required for every action except 'create'.")] string? fixtureId = null,
        [Description("Fixture name. Required for 'create'.")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("Content format: 'json', 'csv' or 'yaml'. Required for 'create' and 'update_content'.")] string? format = null,
        [Description("The raw fixture content. Required for 'create' and 'update_content'.")] string? content = null,
        [Description("Comma-separated tags")] string? tags = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // The context check runs before the organization id is read, so a session without
        // organization context never reaches the fallback below.
        session.RequireOrgContext();
        // An organization set on the session wins; the current user's organization is used only
        // when the session carries none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The user id is resolved before dispatch, even for 'delete', because every command below
        // records the acting user.
        var userId = currentUser.GetRequiredUserId();

        // ToLowerInvariant makes 'Create' and 'CREATE' match, and the invariant culture keeps the
        // match independent of the server's locale.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // C# evaluates arguments left to right, so a missing name is reported before a
                // missing format, and a missing format before missing content. The format text is
                // checked for presence first and only then parsed into the enum.
                var created = await mediator.Send(new CreateOrgFixtureCommand(
                    orgId,
                    McpToolHelper.RequiredText(name, nameof(name), "create"),
                    description,
                    ParseFixtureFormat(McpToolHelper.RequiredText(format, nameof(format), "create")),
                    McpToolHelper.RequiredText(content, nameof(content), "create"),
                    tags,
                    userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "created", fixture = FixtureView(created) }, McpToolHelper.JsonOptions);
            }

            case "update_content":
            {
                // The id is validated before format and content, so a request with neither a
                // fixtureId nor content fails on fixtureId.
                var id = McpToolHelper.RequiredGuid(fixtureId, nameof(fixtureId), "update_content");
                // Format is required on every content update, so a new version can carry a
                // different format than the one before it.
                var updated = await mediator.Send(new UpdateOrgFixtureContentCommand(
                    orgId,
                    id,
                    ParseFixtureFormat(McpToolHelper.RequiredText(format, nameof(format), "update_content")),
                    McpToolHelper.RequiredText(content, nameof(content), "update_content"),
                    userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "updated", fixture = FixtureView(updated) }, McpToolHelper.JsonOptions);
            }

            case "update_metadata":
            {
                var id = McpToolHelper.RequiredGuid(fixtureId, nameof(fixtureId), "update_metadata");
                // The stored fixture is read first so that omitted metadata can be filled from it.
                // Only null counts as omitted: an empty string is sent as given. For example, name
                // 'Users' with description and tags omitted sends 'Users' along with the current
                // description and tags.
                var current = await mediator.Send(new GetOrgFixtureByIdQuery(orgId, id), cancellationToken);
                var updated = await mediator.Send(new UpdateOrgFixtureMetadataCommand(
                    orgId,
                    id,
                    name ?? current.Name,
                    description ?? current.Description,
                    tags ?? current.Tags,
                    userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "updated", fixture = FixtureView(updated) }, McpToolHelper.JsonOptions);
            }

            case "delete":
            {
                // The echoed fixtureId is the parsed Guid, not the raw input, so the response
                // always shows the Guid's standard text form.
                var id = McpToolHelper.RequiredGuid(fixtureId, nameof(fixtureId), "delete");
                await mediator.Send(new DeleteOrgFixtureCommand(orgId, id, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", fixtureId = id }, McpToolHelper.JsonOptions);
            }

            // An unknown action is reported only after session and user resolution, so a caller
            // without context gets the context error first.
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'update_content', 'update_metadata' or 'delete'.");
        }
    }

    /// <summary>
    /// Read-only tool that lists the active project's fixture imports. Each import's id is what the
    /// 'remove' action of manage_fixture_import expects.
    /// </summary>
    [McpServerTool(Name = "list_fixture_imports")]
    [Description("List the organization fixtures the active project has imported, with the alias each is referenced by. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListFixtureImports(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // ProjectPublicId is read only after RequireProjectContext. The .Value access still throws
        // InvalidOperationException if the id is null.
        var imports = await mediator.Send(new GetProjectFixtureImportsQuery(orgId, session.ProjectPublicId!.Value), cancellationToken);

        // Renaming Id to importId and FixtureId to orgFixtureId keeps the two Guids apart for the
        // caller. count is the number of items returned, not a separate total.
        return JsonSerializer.Serialize(new
        {
            imports = imports.Items.Select(i => new
            {
                importId = i.Id,
                orgFixtureId = i.FixtureId,
                name = i.Name,
                alias = i.Alias,
                entryCount = i.EntryCount,
                importedAt = i.ImportedAt,
            }),
            count = imports.Items.Count,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Import and removal share one tool. 'import' uses orgFixtureId and alias, while 'remove' uses
    /// only importId.
    /// </summary>
    [McpServerTool(Name = "manage_fixture_import")]
    [Description(
        "Import an organization fixture into the active project, or remove that import. " +
        "action: 'import' (needs orgFixtureId; alias optional — the name the project " +
        "refers to it by), 'remove' (needs importId from list_fixture_imports). Removing " +
        "an import does not delete the organization fixture. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageFixtureImport(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'import' or 'remove'")] string action,
        [Description("Public Id (Guid) of the organization fixture. Required for 'import'.")] string? orgFixtureId = null,
        [Description("Public Id (Guid) of the import. Required for 'remove'.")] string? importId = null,
        [Description("Local name for the imported fixture. Omit to keep the fixture's own name.")] string? alias = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        // The project id is read once here because both actions scope their command to it.
        var projectId = session.ProjectPublicId!.Value;

        switch (action.ToLowerInvariant())
        {
            case "import":
            {
                // alias is passed through even when null, so the command handler decides what name
                // an import without an alias gets.
                var imported = await mediator.Send(new ImportOrgFixtureCommand(
                    orgId,
                    projectId,
                    McpToolHelper.RequiredGuid(orgFixtureId, nameof(orgFixtureId), "import"),
                    alias,
                    userId), cancellationToken);

                // The response reports the alias from the handler's result, not the argument, so
                // the caller sees the name actually stored.
                return JsonSerializer.Serialize(new
                {
                    status = "imported",
                    importId = imported.Id,
                    orgFixtureId = imported.FixtureId,
                    name = imported.Name,
                    alias = imported.Alias,
                }, McpToolHelper.JsonOptions);
            }

            case "remove":
            {
                // Removal is keyed by the import's id. orgFixtureId and alias are ignored for this
                // action.
                var id = McpToolHelper.RequiredGuid(importId, nameof(importId), "remove");
                await mediator.Send(new RemoveFixtureImportCommand(orgId, projectId, id, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "removed", importId = id }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'import' or 'remove'.");
        }
    }

    /// <summary>
    /// Read-only inspection of a project fixture. The same fixture id feeds both views.
    /// </summary>
    [McpServerTool(Name = "get_fixture_usage")]
    [Description(
        "Inspect a project fixture. view 'used_by' (default) lists everything referencing " +
        "it — mock rules, test cases, seeds, doc examples — which is what to check before " +
        "changing or deleting it; view 'versions' lists its saved versions with their " +
        "content. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetFixtureUsage(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the fixture")] string fixtureId,
        [Description("What to read: 'used_by' (default) or 'versions'")] string view = "used_by",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        // The fixture id is parsed before the view is checked, so a malformed id is reported ahead
        // of an unknown view.
        var id = McpToolHelper.ParseGuid(fixtureId, nameof(fixtureId));

        // An omitted view falls back to the default 'used_by'. Matching ignores case, as it does
        // for actions.
        switch (view.ToLowerInvariant())
        {
            case "used_by":
            {
                var consumers = await mediator.Send(new GetFixtureUsedByQuery(orgId, projectId, id), cancellationToken);
                // Each consumer is reduced to its type, public id, name, module label and context
                // path. count is the size of the consumers collection itself.
                return JsonSerializer.Serialize(new
                {
                    view = "used_by",
                    usedBy = consumers.Select(c => new
                    {
                        consumerType = c.ConsumerType,
                        consumerId = c.ConsumerPublicId,
                        name = c.ConsumerName,
                        module = c.ModuleLabel,
                        path = c.ContextPath,
                    }),
                    count = consumers.Count,
                }, McpToolHelper.JsonOptions);
            }

            case "versions":
            {
                // Every version is returned with its full raw content, so the response grows with
                // the fixture's history.
                var versions = await mediator.Send(new GetFixtureVersionsQuery(orgId, projectId, id), cancellationToken);
                return JsonSerializer.Serialize(new
                {
                    view = "versions",
                    versions = versions.Items.Select(v => new
                    {
                        versionNumber = v.VersionNumber,
                        format = v.Format,
                        content = v.ContentRaw,
                        createdAt = v.CreatedAt,
                    }),
                    count = versions.Items.Count,
                }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException($"Invalid view '{view}'. Use 'used_by' or 'versions'.");
        }
    }

    /// <summary>
    /// A single command does the rollback. The version number is passed on unchecked, so the
    /// handler decides what happens with a number that does not exist.
    /// </summary>
    [McpServerTool(Name = "restore_fixture_version")]
    [Description(
        "Roll a project fixture back to an earlier version. This creates a new version " +
        "holding the old content — nothing in the history is lost. Get version numbers " +
        "from get_fixture_usage with view 'versions'. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> RestoreFixtureVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the fixture")] string fixtureId,
        [Description("The version number to restore")] int versionNumber,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        var restored = await mediator.Send(new RestoreFixtureVersionCommand(
            orgId,
            session.ProjectPublicId!.Value,
            McpToolHelper.ParseGuid(fixtureId, nameof(fixtureId)),
            versionNumber,
            userId), cancellationToken);

        // The result uses the same fixture view as the other fixture tools, so it shows the
        // fixture as it stands after the restore.
        return JsonSerializer.Serialize(new { status = "restored", fixture = FixtureView(restored) }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Works in two modes: it fetches one seed with full detail when seedId is given, and otherwise
    /// returns a page of seed summaries.
    /// </summary>
    [McpServerTool(Name = "list_seeds")]
    [Description("List the seeds of the active project — the request sequences that set up and tear down test data. Pass seedId to get one seed with its full step lists and rowVersion. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListSeeds(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of a single seed. When given, returns that seed with its steps.")] string? seedId = null,
        [Description("Number of seeds to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of seeds to return (default 100, max 100)")] int take = 100,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;

        // A seedId takes priority over paging, and skip and take are then ignored entirely.
        if (seedId is not null)
        {
            var seed = await mediator.Send(
                new GetSeedByIdQuery(orgId, projectId, McpToolHelper.ParseGuid(seedId, nameof(seedId))),
                cancellationToken);

            return JsonSerializer.Serialize(new { seed = SeedView(seed) }, McpToolHelper.JsonOptions);
        }

        // take is clamped to the range 1 to 100. For example, take 0 becomes 1, 500 becomes 100
        // and 50 stays 50. skip is not clamped and is passed on as given.
        take = Math.Clamp(take, 1, 100);
        var seeds = await mediator.Send(new GetSeedsQuery(orgId, projectId, skip, take), cancellationToken);

        // Unlike the other list tools, count here is TotalCount across all pages. With a total of
        // 250 and take 100, skip 200 fetches the last page of 50. The skip and take echoed back
        // show the clamped take.
        return JsonSerializer.Serialize(new
        {
            seeds = seeds.Items.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                description = s.Description,
                preStepCount = s.PreStepCount,
                postStepCount = s.PostStepCount,
                stopOnError = s.StopOnError,
                timeoutSeconds = s.TimeoutSeconds,
            }),
            count = seeds.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Updates or deletes an existing seed. Creation and execution are done by other tools.
    /// </summary>
    [McpServerTool(Name = "manage_seed")]
    [Description(
        "Update or delete a seed. Use create_seed to make a new one and run_seed to " +
        "execute one. action: 'update' (omitted fields keep their value, and passing a " +
        "step list REPLACES that list), 'delete'. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageSeed(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'update' or 'delete'")] string action,
        [Description("Public Id (Guid) of the seed")] string seedId,
        [Description("New name for the seed")] string? name = null,
        [Description("New description")] string? description = null,
        [Description("JSON array of pre-run steps, same shape as create_seed. Replaces the current list.")] string? preRunSteps = null,
        [Description("JSON array of post-run steps, same shape as create_seed. Replaces the current list.")] string? postRunSteps = null,
        [Description("Stop the sequence on the first failing step")] bool? stopOnError = null,
        [Description("Timeout in seconds for the whole sequence")] int? timeoutSeconds = null,
        [Description("Base64 rowVersion from list_seeds, for optimistic concurrency")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        // The seed id is parsed before the action switch, so a malformed id fails even when the
        // action is invalid.
        var seedGuid = McpToolHelper.ParseGuid(seedId, nameof(seedId));

        switch (action.ToLowerInvariant())
        {
            case "update":
            {
                // The current seed is loaded to supply every omitted field, because
                // UpdateSeedCommand takes a complete seed.
                var current = await mediator.Send(new GetSeedByIdQuery(orgId, projectId, seedGuid), cancellationToken);
                // Nullable parameters let an explicit false or 0 replace the stored value, because
                // ?? keeps the stored value only when an argument is null. A step list that is
                // given replaces the whole stored list; it is never merged with it. rowVersion is
                // decoded from Base64, so malformed text makes Convert.FromBase64String throw
                // FormatException after the read above has run. A null rowVersion sends no
                // concurrency token.
                var updated = await mediator.Send(new UpdateSeedCommand(
                    orgId,
                    projectId,
                    seedGuid,
                    name ?? current.Name,
                    description ?? current.Description,
                    preRunSteps is null ? current.PreRunSteps : ParseSeedSteps(preRunSteps, nameof(preRunSteps)),
                    postRunSteps is null ? current.PostRunSteps : ParseSeedSteps(postRunSteps, nameof(postRunSteps)),
                    stopOnError ?? current.StopOnError,
                    timeoutSeconds ?? current.TimeoutSeconds,
                    userId,
                    rowVersion is null ? null : Convert.FromBase64String(rowVersion)), cancellationToken);

                return JsonSerializer.Serialize(new { status = "updated", seed = SeedView(updated) }, McpToolHelper.JsonOptions);
            }

            case "delete":
            {
                // Delete takes only the seed's identity and the acting user. rowVersion and the
                // other update arguments are not used here.
                await mediator.Send(new DeleteSeedCommand(orgId, projectId, seedGuid, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", seedId = seedGuid }, McpToolHelper.JsonOptions);
            }

            // Only 'update' and 'delete' are accepted here. The error names both so the caller can
            // correct the action.
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'update' or 'delete'.");
        }
    }
}
