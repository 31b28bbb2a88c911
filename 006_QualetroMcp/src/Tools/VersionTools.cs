/*
 * Exposes API-specification version management as MCP tools: listing, creating, editing, deleting,
 * publishing, comparing, moving versions through their lifecycle, pinning them to environments and
 * scheduling publishes. Every tool follows the same path: it fetches the caller's session,
 * requires a project context, resolves the user and, where the request needs it, the organization,
 * then parses string IDs into GUIDs. It then sends one MediatR command or query and serializes a
 * JSON reply with the shared McpToolHelper.JsonOptions. ParsePublishTarget, ParseUtcTimestamp and
 * Project are private helpers shared by several tools, so their accepted inputs and output shape
 * apply to all of those callers.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.CancelScheduledPublish;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.DeprecateSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.PublishSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.ReturnSpecVersionToDraft;
using Qualetro.Modules.ApiDesign.Application.Commands.RollbackEnvironmentPin;
using Qualetro.Modules.ApiDesign.Application.Commands.SetVersionAlias;
using Qualetro.Modules.ApiDesign.Application.Commands.SchedulePublish;
using Qualetro.Modules.ApiDesign.Application.Commands.SubmitSpecVersionForReview;
using Qualetro.Modules.ApiDesign.Application.Commands.UnpublishSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.GenerateChangelog;
using Qualetro.Modules.ApiDesign.Application.Queries.GetPublishHistory;
using Qualetro.Modules.ApiDesign.Application.Queries.GetScheduledPublishes;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecEnvironmentPins;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersionById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSuggestedVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.PrePublishImpactAnalysis;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Each tool is a static method that receives its services (server, session store, current user,
/// mediator) as parameters on every call, so the class keeps no state of its own between calls.
/// </summary>
[McpServerToolType]
public class VersionTools
{
    /// <summary>
    /// Sends GetSpecVersionsQuery with a clamped page size. When includeSuggestions is set, it also
    /// sends GetSuggestedVersionsQuery, and the reply changes shape from the bare query result to
    /// an object holding versions and suggestions.
    /// </summary>
    [McpServerTool(Name = "list_versions")]
    [Description("List all versions of an API specification with their status (draft/review/published/deprecated). Set includeSuggestions for the next major, minor and patch number under this spec's versioning strategy — what create_version expects. Requires project context (call set_context first).")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> ListVersions(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Number of versions to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of versions to return (default 50, max 100)")] int take = 50,
        [Description("Also return the suggested next version numbers (default false)")] bool includeSuggestions = false,
        CancellationToken cancellationToken = default)
    {
        // RequireProjectContext must run before ProjectPublicId!.Value is read further down.
        // Reading .Value on a Nullable that holds no value throws InvalidOperationException, so
        // moving the read above this call would change the error a caller without a project gets.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // An organization on the session takes precedence. GetRequiredOrganizationId on the
        // current user is only called when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Passing nameof(specId) lets a parse failure name the offending tool parameter rather
        // than a generic value.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // Values below 1 become 1 and values above 100 become 100: take 0 gives 1, take 500 gives
        // 100, and take 50 is unchanged. skip is passed to the query as received.
        take = Math.Clamp(take, 1, 100);

        // The result is awaited before the flag is checked, so the versions query runs whether or
        // not suggestions are requested.
        var result = await mediator.Send(new GetSpecVersionsQuery(orgId, session.ProjectPublicId!.Value, specGuid, userId, skip, take), cancellationToken);

        // Without suggestions the query result is serialized as it stands, keeping the reply
        // identical to what the plain listing returns.
        if (!includeSuggestions)
        {
            return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
        }

        // This second query runs only after the first has completed, so the two requests never
        // overlap.
        var suggestions = await mediator.Send(new GetSuggestedVersionsQuery(orgId, session.ProjectPublicId!.Value, specGuid, userId), cancellationToken);

        // An anonymous object gives the combined reply its two top-level keys, versions and
        // suggestions.
        return JsonSerializer.Serialize(new { versions = result, suggestions }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Builds a CreateSpecVersionCommand from the spec ID, version number, optional notes and the
    /// three copy options, then answers with a summary of the created version.
    /// </summary>
    [McpServerTool(Name = "create_version")]
    [Description("Create a new version of an API specification. By default, copies content from the latest version. Set createEmpty=true for an empty version, or specify copyFromVersionId to copy from a specific version. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> CreateVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Semantic version number (e.g., '2.0.0')")] string versionNumber,
        [Description("Optional release notes for this version")] string? releaseNotes = null,
        [Description("Public ID (GUID) of a specific version to copy content from")] string? copyFromVersionId = null,
        [Description("If true (default), copies from the latest version when copyFromVersionId is not set")] bool copyFromLatest = true,
        [Description("If true, creates an empty version without copying any content (default false)")] bool createEmpty = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // Only a null copyFromVersionId skips parsing and yields no GUID. Any supplied string must
        // parse, or the call fails before the command is sent.
        var copyFromGuid = copyFromVersionId != null ? McpToolHelper.ParseGuid(copyFromVersionId, nameof(copyFromVersionId)) : (Guid?)null;

        // copyFromGuid, copyFromLatest and createEmpty all go to the command as given. Nothing in
        // this method decides which of them wins when they conflict.
        var dto = await mediator.Send(new CreateSpecVersionCommand(orgId, session.ProjectPublicId!.Value, specGuid, versionNumber, releaseNotes, userId, copyFromGuid, copyFromLatest, createEmpty), cancellationToken);

        // status is the fixed word "created" for the tool reply, while versionStatus carries the
        // lifecycle status that the returned dto reports.
        return JsonSerializer.Serialize(new
        {
            status = "created",
            id = dto.Id,
            versionNumber = dto.VersionNumber,
            versionStatus = dto.Status,
            releaseNotes = dto.ReleaseNotes,
            createdAt = dto.CreatedAt,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Publishes one version to a target. Unlike most tools here, it resolves no organization,
    /// because PublishSpecVersionCommand takes only project, spec, version, target and user.
    /// </summary>
    [McpServerTool(Name = "publish_version")]
    [Description("Publish a specification version. Transitions from Draft or Review to Published status and creates an immutable OpenAPI snapshot. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsPublish)]
    public static async Task<string> PublishVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version to publish")] string versionId,
        [Description("Publish target: 'internal' (default), 'public', or 'exportOnly'")] string publishTarget = "internal",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // The target is parsed before anything is sent, so an unknown target is rejected with no
        // publish attempted.
        var target = ParsePublishTarget(publishTarget);

        await mediator.Send(new PublishSpecVersionCommand(session.ProjectPublicId!.Value, specGuid, versionGuid, target, userId), cancellationToken);

        // The reply echoes the caller's raw versionId string and a lower-cased copy of the
        // requested target. For example, "exportOnly" comes back as "exportonly" and "export_only"
        // stays "export_only", although both map to the same PublishTarget.
        return JsonSerializer.Serialize(new
        {
            status = "published",
            versionId,
            publishTarget = publishTarget.ToLowerInvariant(),
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Runs either the full or the flags comparison query for a target version against an optional
    /// source version, and returns whichever result was produced.
    /// </summary>
    [McpServerTool(Name = "compare_versions")]
    [Description("Compare two specification versions and show their differences: added/removed/modified endpoints and schemas. Omit sourceVersionId to compare against the latest published version. detail 'full' (default) returns the changed entities; 'flags' returns only what changed and how — much smaller, and enough to decide where to look. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> CompareVersions(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the target (newer) version")] string targetVersionId,
        [Description("Public ID (GUID) of the source (older) version — omit for the latest published version")] string? sourceVersionId = null,
        [Description("How much to return: 'full' (default) or 'flags'")] string detail = "full",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // A null sourceVersionId becomes a null GUID, and that null goes to whichever comparison
        // query is chosen.
        var sourceGuid = sourceVersionId != null ? McpToolHelper.ParseGuid(sourceVersionId, nameof(sourceVersionId)) : (Guid?)null;
        var targetGuid = McpToolHelper.ParseGuid(targetVersionId, nameof(targetVersionId));

        // The detail value is lower-cased, so "FLAGS" selects the flags query. Only the matching
        // arm is awaited, so exactly one query runs. The result is typed as object because the two
        // queries return different types. Any other value throws after the IDs are parsed but
        // before any query is sent.
        object result = detail.ToLowerInvariant() switch
        {
            "full" => await mediator.Send(new CompareVersionsQuery(orgId, session.ProjectPublicId!.Value, specGuid, sourceGuid, targetGuid, userId), cancellationToken),
            "flags" => await mediator.Send(new CompareVersionsFlagsQuery(orgId, session.ProjectPublicId!.Value, specGuid, sourceGuid, targetGuid, userId), cancellationToken),
            _ => throw new McpContextException($"Invalid detail '{detail}'. Use 'full' or 'flags'."),
        };

        // The object is serialized by its runtime type, so each comparison result keeps all of its
        // own properties in the JSON.
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends GenerateChangelogQuery for one version and serializes its result unchanged.
    /// </summary>
    [McpServerTool(Name = "generate_changelog")]
    [Description("Generate a structured changelog for a specification version by comparing it with the previous version. Returns a Markdown changelog. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> GenerateChangelog(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version to generate a changelog for")] string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var result = await mediator.Send(new GenerateChangelogQuery(orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Maps a publish-target name to PublishTarget regardless of case, because the input is
    /// lower-cased first. "exportOnly", "EXPORTONLY" and "export_only" all give ExportOnly. Any
    /// other name throws McpContextException with the accepted spellings. PublishVersion,
    /// PromoteVersion and SchedulePublish all depend on this mapping.
    /// </summary>
    private static PublishTarget ParsePublishTarget(string value) => value.ToLowerInvariant() switch
    {
        "internal" => PublishTarget.Internal,
        "public" => PublishTarget.Public,
        "exportonly" or "export_only" => PublishTarget.ExportOnly,
        _ => throw new McpContextException($"Invalid publishTarget '{value}'. Use 'internal', 'public', or 'exportOnly'."),
    };

    /// <summary>
    /// Fetches one version by spec and version ID and returns a hand-picked set of its properties,
    /// including the rowVersion that update_version expects.
    /// </summary>
    [McpServerTool(Name = "get_version")]
    [Description("Get one spec version with its status, release notes, alias, publish and deprecation timestamps, and the rowVersion needed to edit it. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> GetVersion(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // This query is scoped by project, spec, version and user only; no organization is
        // resolved for it.
        var v = await mediator.Send(new GetSpecVersionByIdQuery(
            session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        // Fields are copied one by one, so a property added to the version dto stays out of the
        // tool reply until it is listed here as well.
        return JsonSerializer.Serialize(new
        {
            id = v.Id,
            versionNumber = v.VersionNumber,
            status = v.Status,
            alias = v.Alias,
            releaseNotes = v.ReleaseNotes,
            changelog = v.Changelog,
            publishTarget = v.PublishTarget,
            publishedAt = v.PublishedAt,
            deprecatedAt = v.DeprecatedAt,
            sunsetAt = v.SunsetAt,
            createdAt = v.CreatedAt,
            modifiedAt = v.ModifiedAt,
            rowVersion = v.RowVersion,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Replaces a version's release notes under optimistic concurrency, using the Base64 row
    /// version supplied by the caller.
    /// </summary>
    [McpServerTool(Name = "update_version")]
    [Description("Update a version's release notes. Pass an empty string to clear them. Get the version's rowVersion from get_version. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> UpdateVersion(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        [Description("Base64-encoded row version (for concurrency control), from get_version")] string rowVersion,
        [Description("New release notes (Markdown); empty string clears them")] string releaseNotes,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // Convert.FromBase64String throws FormatException on malformed input, so a bad rowVersion
        // fails here before the command is sent.
        var rv = Convert.FromBase64String(rowVersion);

        // Only a zero-length string becomes null to clear the notes. A string of spaces is still
        // sent as notes.
        var result = await mediator.Send(new UpdateSpecVersionCommand(
            session.ProjectPublicId!.Value, specGuid, versionGuid,
            releaseNotes.Length == 0 ? null : releaseNotes, userId, rv), cancellationToken);

        // The row version from the command result is re-encoded as Base64, the same form this tool
        // accepts as input.
        return JsonSerializer.Serialize(new { status = "updated", versionId = versionGuid, rowVersion = Convert.ToBase64String(result.RowVersion) }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends DeleteSpecVersionCommand for one version and confirms with the parsed version GUID.
    /// </summary>
    [McpServerTool(Name = "delete_version")]
    [Description("Delete a spec version and everything in it — endpoints, schemas, folders and tags of that version. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsDelete)]
    public static async Task<string> DeleteVersion(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version to delete")] string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // No result is read back; completing without an exception is what lets the reply report
        // "deleted".
        await mediator.Send(new DeleteSpecVersionCommand(session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", versionId = versionGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches one of four lifecycle commands chosen by the action string, then reports the
    /// action that was performed.
    /// </summary>
    [McpServerTool(Name = "manage_version_status")]
    [Description("Move a spec version through its lifecycle. Actions: 'submit_for_review' (draft → review), 'return_to_draft' (review or published → draft, making it editable again), 'deprecate' (mark a published version as deprecated; consumers are warned but it stays readable) or 'unpublish' (withdraw it from the portal). Use publish_version to publish. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsPublish)]
    public static async Task<string> ManageVersionStatus(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        [Description("What to do: 'submit_for_review', 'return_to_draft', 'deprecate' or 'unpublish'")] string action,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // The organization is resolved up front whatever the action, although only the unpublish
        // command takes it.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // Matching is case-insensitive because the action is lower-cased. Each recognized action
        // sends exactly one command.
        switch (action.ToLowerInvariant())
        {
            case "submit_for_review":
                await mediator.Send(new SubmitSpecVersionForReviewCommand(projectId, specGuid, versionGuid, userId), cancellationToken);
                break;
            case "return_to_draft":
                await mediator.Send(new ReturnSpecVersionToDraftCommand(projectId, specGuid, versionGuid, userId), cancellationToken);
                break;
            case "deprecate":
                await mediator.Send(new DeprecateSpecVersionCommand(projectId, specGuid, versionGuid, userId), cancellationToken);
                break;
            case "unpublish":
                await mediator.Send(new UnpublishSpecVersionCommand(orgId, projectId, specGuid, versionGuid, userId), cancellationToken);
                break;
            default:
                // An unknown action throws here, before any command has been sent.
                throw new McpContextException($"Invalid action '{action}'. Use 'submit_for_review', 'return_to_draft', 'deprecate' or 'unpublish'.");
        }

        // The status echoes the action in lower case, so "Deprecate" is reported as "deprecate".
        return JsonSerializer.Serialize(new { status = action.ToLowerInvariant(), versionId = versionGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sets or clears the alias on one version through SetVersionAliasCommand, with the
    /// organization, project and spec resolving where the alias lives.
    /// </summary>
    [McpServerTool(Name = "set_version_alias")]
    [Description("Set or clear a version's alias — a stable name like 'latest' or 'stable' that consumers and the documentation portal can point at instead of a version number. Pass an empty string to clear it. An alias is unique per spec: setting it moves it off whichever version held it. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> SetVersionAlias(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        [Description("The alias (e.g. 'latest'); empty string removes the alias from this version")] string alias,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // A zero-length alias is sent as null, which is the clearing case. Any other string,
        // including whitespace, is sent as the alias.
        await mediator.Send(new SetVersionAliasCommand(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, alias.Length == 0 ? null : alias, userId), cancellationToken);

        // The reply mirrors the same empty-string test: "cleared" with a null alias, otherwise
        // "set" with the alias as given.
        return JsonSerializer.Serialize(new
        {
            status = alias.Length == 0 ? "cleared" : "set",
            versionId = versionGuid,
            alias = alias.Length == 0 ? null : alias,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends PrePublishImpactAnalysisQuery for one version and returns the impact summary along
    /// with the list of dependents.
    /// </summary>
    [McpServerTool(Name = "pre_publish_impact")]
    [Description("Check what publishing or promoting this version would do to dependent projects: how many are affected, at which severity, and whether the impact has to be acknowledged. Run this before promote_version when the version carries breaking changes. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> PrePublishImpact(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version to analyse")] string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var result = await mediator.Send(new PrePublishImpactAnalysisQuery(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, userId), cancellationToken);

        // The analysis result is flattened into explicit fields: dependency flag, overall
        // severity, acknowledgement flag, one count per severity level and the dependents
        // themselves.
        return JsonSerializer.Serialize(new
        {
            hasDependents = result.HasDependents,
            overallSeverity = result.OverallSeverity,
            requiresAcknowledgement = result.RequiresAcknowledgement,
            criticalCount = result.CriticalCount,
            highCount = result.HighCount,
            mediumCount = result.MediumCount,
            lowCount = result.LowCount,
            dependents = result.Dependents,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends PromoteSpecVersionCommand to pin a version to an environment with a parsed publish
    /// target and the caller's acknowledgement flag. The reply is shaped by Project.
    /// </summary>
    [McpServerTool(Name = "promote_version")]
    [Description("Pin a version to an environment — what that environment's consumers, mocks and contract tests resolve to. If the impact analysis flags breaking changes for dependents, the call is refused until acknowledgeImpact is set; run pre_publish_impact first and read the result rather than acknowledging blind. Needs 'specs:write'; promoting into an environment that freezes versions is a release and additionally needs 'specs:publish'. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> PromoteVersion(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version to promote")] string versionId,
        [Description("Public ID (GUID) of the target environment")] string environmentId,
        [Description("Publish target: 'internal', 'public' or 'export_only' (default 'internal')")] string publishTarget = "internal",
        [Description("Acknowledge a flagged breaking-change impact and promote anyway (default false)")] bool acknowledgeImpact = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var environmentGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        // PinSource.Manual records the pin as a user's own promotion. acknowledgeImpact is passed through
        // unchanged; this method does not run the impact analysis itself. ParsePublishTarget runs
        // while the command is built, so a bad target throws before anything is sent.
        var result = await mediator.Send(new PromoteSpecVersionCommand(
            session.ProjectPublicId!.Value, specGuid, versionGuid, environmentGuid, orgId, userId,
            PinSource.Manual, ParsePublishTarget(publishTarget), acknowledgeImpact), cancellationToken);

        // The "promoted" label is the only part of the reply that differs from a rollback; every
        // other field comes from the shared Project shape.
        return JsonSerializer.Serialize(Project(result, "promoted"), McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends RollbackEnvironmentPinCommand for one environment of a spec and reports the outcome in
    /// the same shape as a promotion.
    /// </summary>
    [McpServerTool(Name = "rollback_environment_pin")]
    [Description("Roll an environment's pin back to the version it held before the last promotion. Needs 'specs:write'; rolling back an environment that freezes versions is a release and additionally needs 'specs:publish'. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> RollbackEnvironmentPin(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the environment whose pin should roll back")] string environmentId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var environmentGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        // No version ID is supplied; the command works from the spec and environment alone, and
        // the result says which version it landed on.
        var result = await mediator.Send(new RollbackEnvironmentPinCommand(
            session.ProjectPublicId!.Value, specGuid, environmentGuid, orgId, userId), cancellationToken);

        // "rolled_back" is the status label, while Project copies IsRollback from the result
        // alongside it.
        return JsonSerializer.Serialize(Project(result, "rolled_back"), McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lists the environment pins of a spec, with each pin's environment, version, frozen flag,
    /// source and pin time.
    /// </summary>
    [McpServerTool(Name = "get_environment_pins")]
    [Description("List which version each environment currently pins for this spec, whether the pin is frozen, and where it came from. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> GetEnvironmentPins(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // This query takes project, spec and organization but no user, so no user ID is resolved
        // in this tool.
        var pins = await mediator.Send(new GetSpecEnvironmentPinsQuery(
            session.ProjectPublicId!.Value, specGuid, orgId), cancellationToken);

        // The Select projection is lazy and is enumerated by the serializer. totalCount is
        // pins.Count, meaning the number of pins returned rather than a separate total.
        return JsonSerializer.Serialize(new
        {
            pins = pins.Select(p => new
            {
                environmentId = p.EnvironmentId,
                environmentName = p.EnvironmentName,
                versionId = p.VersionId,
                versionNumber = p.VersionNumber,
                isFrozen = p.IsFrozen,
                source = p.Source,
                pinnedAt = p.PinnedAt,
            }),
            totalCount = pins.Count,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Shared reply shape for promote_version and rollback_environment_pin: the caller's status
    /// label first, then the promotion, environment and version identifiers. It also carries the
    /// previous version number, whether the pin froze the version, and whether it was a rollback.
    /// </summary>
    private static object Project(PromotionResultDto result, string status) => new
    {
        status,
        promotionId = result.PromotionId,
        environmentId = result.EnvironmentId,
        environmentName = result.EnvironmentName,
        versionId = result.VersionId,
        versionNumber = result.VersionNumber,
        previousVersionNumber = result.PreviousVersionNumber,
        frozeVersion = result.FrozeVersion,
        isRollback = result.IsRollback,
    };

    /// <summary>
    /// Validates the target, time and optional environment, then sends SchedulePublishCommand and
    /// returns the new scheduled-publish ID together with the parsed values.
    /// </summary>
    [McpServerTool(Name = "schedule_publish")]
    [Description("Schedule a version to publish at a future time instead of publishing now. Returns the scheduled publish ID, which cancel_scheduled_publish takes. Needs 'specs:write'; without an environmentId the schedule publishes the version outright and additionally needs 'specs:publish', as does scheduling into an environment that freezes versions. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> SchedulePublish(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version to publish")] string versionId,
        [Description("When to publish, as an ISO-8601 UTC timestamp (e.g. '2026-08-01T09:00:00Z'). Must be in the future.")] string scheduledFor,
        [Description("Publish target: 'internal', 'public' or 'export_only' (default 'internal')")] string publishTarget = "internal",
        [Description("Optional release notes to attach when it publishes")] string? releaseNotes = null,
        [Description("Optional environment ID (GUID) to pin the version to on publish")] string? environmentId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // Inputs are parsed in this order: target, then time, then environment. The first invalid
        // one throws, and none of them reaches the mediator.
        var target = ParsePublishTarget(publishTarget);
        // The result is a UTC DateTime. For example, a time of 11:00 with offset +02:00 becomes
        // 09:00 UTC.
        var when = ParseUtcTimestamp(scheduledFor, nameof(scheduledFor));
        // A null environmentId means no pin on publish. Any supplied string must parse as a GUID.
        var environmentGuid = environmentId is null ? (Guid?)null : McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        // The command's return value is the scheduled-publish ID that cancel_scheduled_publish
        // later takes.
        var scheduledPublishId = await mediator.Send(new SchedulePublishCommand(
            session.ProjectPublicId!.Value, specGuid, versionGuid, target, when, releaseNotes, userId, environmentGuid), cancellationToken);

        // The reply returns the parsed UTC time and the PublishTarget enum value rather than the
        // caller's original strings.
        return JsonSerializer.Serialize(new
        {
            status = "scheduled",
            scheduledPublishId,
            versionId = versionGuid,
            scheduledFor = when,
            publishTarget = target,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends CancelScheduledPublishCommand identified by spec, version and schedule ID, and echoes
    /// the parsed schedule ID.
    /// </summary>
    [McpServerTool(Name = "cancel_scheduled_publish")]
    [Description("Cancel a scheduled publish that has not run yet. Get its ID from get_scheduled_publishes. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsWrite)]
    public static async Task<string> CancelScheduledPublish(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        [Description("Public ID (GUID) of the scheduled publish to cancel")] string scheduledPublishId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // All three IDs are parsed before sending, so a malformed schedule ID fails without
        // touching the spec or version.
        var scheduleGuid = McpToolHelper.ParseGuid(scheduledPublishId, nameof(scheduledPublishId));

        await mediator.Send(new CancelScheduledPublishCommand(session.ProjectPublicId!.Value, specGuid, versionGuid, scheduleGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "cancelled", scheduledPublishId = scheduleGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lists a version's scheduled publishes, with the two flags widening the set beyond the
    /// pending ones.
    /// </summary>
    [McpServerTool(Name = "get_scheduled_publishes")]
    [Description("List the scheduled publishes of a version. Pending ones by default; pass includeExecuted or includeCancelled to see the rest. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> GetScheduledPublishes(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        [Description("Include schedules that already ran (default false)")] bool includeExecuted = false,
        [Description("Include cancelled schedules (default false)")] bool includeCancelled = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // skip 0 and take 50 are fixed here, and no tool parameter changes them.
        var result = await mediator.Send(new GetScheduledPublishesQuery(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, includeExecuted, includeCancelled, 0, 50), cancellationToken);

        // Each schedule is copied field by field. totalCount is taken from the query result, not
        // counted from the items listed.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(s => new
            {
                id = s.Id,
                publishTarget = s.PublishTarget,
                scheduledFor = s.ScheduledFor,
                status = s.Status,
                releaseNotes = s.ReleaseNotes,
                executedAt = s.ExecutedAt,
                cancelledAt = s.CancelledAt,
                failureReason = s.FailureReason,
            }),
            totalCount = result.TotalCount,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Pages through a version's publish events and returns each event's target, time, publisher
    /// name and release notes.
    /// </summary>
    [McpServerTool(Name = "get_publish_history")]
    [Description("List when a version was published, to which target and by whom. Requires project context.")]
    [RequireMcpPermission(McpPermissions.SpecsRead)]
    public static async Task<string> GetPublishHistory(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the version")] string versionId,
        [Description("Number of entries to skip (default 0)")] int skip = 0,
        [Description("Number of entries to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // Same clamp as list_versions: take 0 becomes 1 and take 250 becomes 100. skip is passed
        // through unchanged.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(new GetPublishHistoryQuery(
            orgId, session.ProjectPublicId!.Value, specGuid, versionGuid, skip, take), cancellationToken);

        // skip and take are echoed after clamping, so a caller that asked for 250 sees take 100
        // and can page from there.
        return JsonSerializer.Serialize(new
        {
            events = result.Events.Select(e => new
            {
                id = e.Id,
                publishTarget = e.PublishTarget,
                publishedAt = e.PublishedAt,
                publishedByUserName = e.PublishedByUserName,
                releaseNotes = e.ReleaseNotes,
            }),
            totalCount = result.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Turns a caller's timestamp string into a UTC DateTime, or throws McpContextException naming
    /// the parameter and showing the expected format.
    /// </summary>
    private static DateTime ParseUtcTimestamp(string value, string paramName)
    {
        // InvariantCulture keeps parsing independent of the server's locale. AssumeUniversal
        // treats a string without an offset as UTC, so "09:00:00Z" and "09:00:00" give the same
        // instant. DateTimeOffset.TryParse also accepts other invariant-culture date formats, not
        // only ISO-8601.
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            throw new McpContextException($"Invalid {paramName} '{value}'. Use an ISO-8601 UTC timestamp, e.g. '2026-08-01T09:00:00Z'.");
        }

        // UtcDateTime converts any offset to UTC and returns a DateTime whose Kind is Utc.
        return parsed.UtcDateTime;
    }
}
