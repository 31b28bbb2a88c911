/*
 * Exposes the branch, merge request and merge policy operations of the ApiDesign module as MCP
 * tools. Each tool turns string tool arguments into a MediatR query or command and serializes the
 * result to JSON. Every tool first calls Resolve, which reads the session, requires a project
 * context and builds a BranchContext of user, organization, project and spec IDs that goes into
 * each request. The multi-action tools switch on a lower-cased action string, check only the
 * arguments that action needs, and throw McpContextException for an unknown action or bad input.
 * Private parsers turn comma-separated text or JSON into typed resolution lists and reviewer IDs.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.AddMergeRequestComment;
using Qualetro.Modules.ApiDesign.Application.Commands.CloseBranch;
using Qualetro.Modules.ApiDesign.Application.Commands.CloseMergeRequest;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateBranch;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Modules.ApiDesign.Application.Commands.MergeBranch;
using Qualetro.Modules.ApiDesign.Application.Commands.MergeMergeRequest;
using Qualetro.Modules.ApiDesign.Application.Commands.RebaseBranch;
using Qualetro.Modules.ApiDesign.Application.Commands.ResolveConflicts;
using Qualetro.Modules.ApiDesign.Application.Commands.ReviewMergeRequest;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateMergePolicy;
using Qualetro.Modules.ApiDesign.Application.Queries.CompareBranch;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiDesignAuditLog;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportMergeRequestAuditTrail;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBranchDetail;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBranches;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergePolicy;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergeRequestDetail;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergeRequests;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRebasePreview;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Branches, merge requests and the merge policy of a spec's draft versions.
/// </summary>
[McpServerToolType]
public class BranchTools
{
    /// <summary>
    /// Lists a version's branches: resolves the context, parses versionId inline and sends one
    /// GetBranchesQuery.
    /// </summary>
    [McpServerTool(Name = "list_branches")]
    [Description("List the branches of a draft version, with their status (active, merged or closed). Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListBranches(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version the branches belong to")] string versionId,
        CancellationToken cancellationToken = default)
    {
        // Resolve runs before versionId is parsed, so a missing project context or a bad specId is
        // reported ahead of a bad versionId.
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        var result = await mediator.Send(new GetBranchesQuery(
            ctx.OrgId,
            ctx.ProjectId,
            ctx.SpecId,
            McpToolHelper.ParseGuid(versionId, nameof(versionId)),
            ctx.UserId), cancellationToken);

        // The reply contains only Items and TotalCount from the query result, under the names
        // branches and totalCount.
        return JsonSerializer.Serialize(new { branches = result.Items, totalCount = result.TotalCount }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends between one and three queries in sequence. The branch detail is always fetched; the
    /// comparison and the rebase preview are fetched only when their flags are set.
    /// </summary>
    [McpServerTool(Name = "get_branch")]
    [Description("Get one branch with how many endpoints, schemas and folders live on it. Set includeDiff for the change summary against main, the conflicts and the classified (breaking / non-breaking) changes — that is the read to trust before merging. Set includeRebasePreview to see how far the branch is behind main and what a rebase would have to resolve. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetBranch(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the branch")] string branchId,
        [Description("Also return the diff against main: counts, conflicts, classified changes (default false)")] bool includeDiff = false,
        [Description("Also return the rebase preview: behind count and conflicting clones (default false)")] bool includeRebasePreview = false,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);
        // Parsed once and reused for the detail, compare and rebase-preview queries.
        var branchGuid = McpToolHelper.ParseGuid(branchId, nameof(branchId));

        var branch = await mediator.Send(new GetBranchDetailQuery(ctx.OrgId, ctx.ProjectId, ctx.SpecId, branchGuid, ctx.UserId), cancellationToken);

        // Remains null unless includeDiff is set, so the comparison query is skipped entirely by
        // default.
        object? diff = null;
        if (includeDiff)
        {
            var result = await mediator.Send(new CompareBranchQuery(ctx.OrgId, ctx.ProjectId, ctx.SpecId, branchGuid, ctx.UserId), cancellationToken);

            // The endpoint, schema, folder and auto-mergeable change lists are reduced to counts,
            // while conflicts and classified changes are passed through whole. For example, a
            // comparison with three endpoint changes gives endpointChangeCount 3 without listing
            // them.
            diff = new
            {
                summary = result.Summary,
                breakingChangeCount = result.BreakingChangeCount,
                nonBreakingChangeCount = result.NonBreakingChangeCount,
                deprecatedCount = result.DeprecatedCount,
                endpointChangeCount = result.EndpointChanges.Count,
                schemaChangeCount = result.SchemaChanges.Count,
                folderChangeCount = result.FolderChanges.Count,
                conflicts = result.Conflicts,
                autoMergeableChangeCount = result.AutoMergeableChanges.Count,
                classifiedChanges = result.ClassifiedChanges
            };
        }

        object? rebasePreview = null;
        if (includeRebasePreview)
        {
            // The rebase preview is placed in the reply exactly as the query returns it, with no
            // reshaping.
            rebasePreview = await mediator.Send(new GetRebasePreviewQuery(ctx.OrgId, ctx.ProjectId, ctx.SpecId, branchGuid, ctx.UserId), cancellationToken);
        }

        // The reply always has the three properties branch, diff and rebasePreview, whichever
        // flags were set.
        return JsonSerializer.Serialize(new { branch, diff, rebasePreview }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches one of five branch actions. Each case checks only the optional arguments that
    /// action uses, so unused arguments are ignored.
    /// </summary>
    [McpServerTool(Name = "manage_branch")]
    [Description("Work with a branch of a draft version. 'create' needs versionId and name — the version must be in draft. 'merge' applies the branch to main and fails while any conflict is left. 'rebase' pulls main's newer changes in and needs one resolution per conflicting clone from get_branch(includeRebasePreview) — pass them as 'cloneId=keepMain,cloneId=keepBranch'. 'resolve_conflicts' records field-level decisions for the audit trail but does NOT clear them for the merge — edit the branch entities or rebase for that. 'close' abandons the branch and soft-deletes everything on it; it does not check for open merge requests. Requires project context.")]
    [RequireMcpPermission("specs:branch")]
    public static async Task<string> ManageBranch(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What to do: 'create', 'merge', 'rebase', 'resolve_conflicts' or 'close'")] string action,
        [Description("Public ID (GUID) of the branch — required for everything except 'create'")] string? branchId = null,
        [Description("Public ID (GUID) of the draft version to branch from — required for 'create'")] string? versionId = null,
        [Description("Branch name, unique within the version — required for 'create'")] string? name = null,
        [Description("Optional branch description")] string? description = null,
        [Description("For 'rebase': one entry per conflicting clone, as 'cloneId=keepMain,cloneId=keepBranch'. The clone IDs come from get_branch(includeRebasePreview) → rebasePreview.conflicts[].cloneId")] string? resolutions = null,
        [Description("For 'resolve_conflicts': the decisions as a JSON array of {entityPublicId, entityType, field, resolutionType: 'keepMain'|'keepBranch'|'custom', customValue?} — take entity, type and field from get_branch(includeDiff) → diff.conflicts")] string? resolutionsJson = null,
        CancellationToken cancellationToken = default)
    {
        // Resolve runs before the action is examined, so a missing project context fails first
        // even when the action is invalid.
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        // The action is lower-cased before matching, so 'Merge' and 'MERGE' both reach the merge
        // case.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // The command arguments are evaluated in order, so versionId is checked before
                // name. Both are checked before anything is sent.
                var branch = await mediator.Send(new CreateBranchCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(versionId, nameof(versionId), action),
                    McpToolHelper.RequiredText(name, nameof(name), action),
                    description,
                    ctx.UserId), cancellationToken);

                // The branch's own status is returned as branchStatus so that it does not collide
                // with the wrapper's status value 'created'.
                return JsonSerializer.Serialize(new { status = "created", id = branch.Id, name = branch.Name, branchStatus = branch.Status }, McpToolHelper.JsonOptions);
            }

            case "merge":
            {
                await mediator.Send(new MergeBranchCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(branchId, nameof(branchId), action),
                    ctx.UserId), cancellationToken);

                // Status echoes the branchId text as the caller passed it, not the parsed GUID.
                return Status("merged", branchId);
            }

            case "rebase":
            {
                // resolutions is optional here. ParseRebaseResolutions returns an empty list for
                // null or blank input, and the command is still sent.
                await mediator.Send(new RebaseBranchCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(branchId, nameof(branchId), action),
                    ParseRebaseResolutions(resolutions),
                    ctx.UserId), cancellationToken);

                return Status("rebased", branchId);
            }

            case "resolve_conflicts":
            {
                // resolutionsJson is required for this action and is parsed fully before the
                // command is sent. A malformed entry therefore records nothing.
                await mediator.Send(new ResolveConflictsCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(branchId, nameof(branchId), action),
                    ParseConflictResolutions(McpToolHelper.RequiredText(resolutionsJson, nameof(resolutionsJson), action)),
                    ctx.UserId), cancellationToken);

                return Status("recorded", branchId);
            }

            case "close":
            {
                // The close case checks only branchId and returns without reading any result from
                // the command.
                await mediator.Send(new CloseBranchCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(branchId, nameof(branchId), action),
                    ctx.UserId), cancellationToken);

                return Status("closed", branchId);
            }

            default:
                // The message repeats the action exactly as given, in its original casing.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'merge', 'rebase', 'resolve_conflicts' or 'close'.");
        }
    }

    /// <summary>
    /// Carries the identifiers that every request in this class needs. UserId and OrgId are
    /// numeric; ProjectId and SpecId are GUIDs.
    /// </summary>
    internal record BranchContext(long UserId, long OrgId, Guid ProjectId, Guid SpecId);

    /// <summary>
    /// Builds the shared context. It gets the session, insists on a project context, then fills the
    /// user ID, the organization, the project from the session and the parsed specId.
    /// </summary>
    internal static BranchContext Resolve(McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, string specId)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This check must come before ProjectPublicId is read, because the null-forgiving Value
        // below relies on it.
        session.RequireProjectContext();

        // The organization comes from the session when it is set and otherwise from the current
        // user. specId is parsed last, so session and user checks fail first.
        return new BranchContext(
            currentUser.GetRequiredUserId(),
            session.OrganizationId ?? currentUser.GetRequiredOrganizationId(),
            session.ProjectPublicId!.Value,
            McpToolHelper.ParseGuid(specId, nameof(specId)));
    }

    /// <summary>
    /// Turns text such as 'a=keepMain, b=KeepBranch' into two entries, one per clone. Null or blank
    /// input gives an empty list rather than an error. Repeated clone IDs are kept as separate
    /// entries.
    /// </summary>
    private static List<RebaseConflictResolutionInput> ParseRebaseResolutions(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        var result = new List<RebaseConflictResolutionInput>();

        // Entries are trimmed and empty ones dropped, so a trailing comma in 'x=keepMain,' still
        // yields exactly one pair.
        foreach (var pair in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Empty parts are kept when splitting on '='. So 'x=' gives two parts with an empty
            // value, which the switch below rejects, and 'x=a=b' gives three parts, which the
            // length check rejects.
            var parts = pair.Split('=', StringSplitOptions.TrimEntries);

            if (parts.Length != 2)
            {
                throw new McpContextException($"Invalid resolution '{pair}'. Use 'cloneId=keepMain' or 'cloneId=keepBranch'.");
            }

            // Case-insensitive: `keepMain`, `KEEPMAIN` and `keepmain` all map to
            // `KeepMain`.
            var type = parts[1].ToLowerInvariant() switch
            {
                "keepmain" => RebaseResolutionType.KeepMain,
                "keepbranch" => RebaseResolutionType.KeepBranch,
                _ => throw new McpContextException($"Invalid resolution '{parts[1]}'. Use 'keepMain' or 'keepBranch'.")
            };

            // The resolution type is validated before the clone ID is parsed, so a pair with both
            // wrong reports the type first.
            result.Add(new RebaseConflictResolutionInput(McpToolHelper.ParseGuid(parts[0], "cloneId"), type));
        }

        return result;
    }

    /// <summary>
    /// Deserializes the decisions and maps each one to a ConflictResolutionInput. JSON errors
    /// become McpContextException; null and empty arrays are refused. Each item must have
    /// entityType and field, and its resolutionType is matched case-insensitively. A missing
    /// resolutionType is null, so it falls to the default arm and throws.
    /// </summary>
    private static List<ConflictResolutionInput> ParseConflictResolutions(string json)
    {
        List<ConflictResolutionJson>? items;

        try
        {
            items = JsonSerializer.Deserialize<List<ConflictResolutionJson>>(json, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            // Wraps the parser's message so the caller sees the position and cause of the JSON
            // error as a tool error.
            throw new McpContextException($"resolutionsJson is not valid JSON: {ex.Message}");
        }

        // The JSON literal null deserializes to a null list, and '[]' to an empty one; both are
        // rejected here.
        if (items is null || items.Count == 0)
        {
            throw new McpContextException("resolutionsJson must contain at least one resolution.");
        }

        // The throw expressions run while ToList enumerates, so the first invalid item aborts the
        // whole conversion and nothing is returned.
        return items.Select(r => new ConflictResolutionInput(
            r.EntityPublicId,
            r.EntityType ?? throw new McpContextException("Each resolution needs an entityType."),
            r.Field ?? throw new McpContextException("Each resolution needs a field."),
            r.ResolutionType?.ToLowerInvariant() switch
            {
                "keepmain" => MergeResolutionType.KeepMain,
                "keepbranch" => MergeResolutionType.KeepBranch,
                "custom" => MergeResolutionType.Custom,
                _ => throw new McpContextException($"Invalid resolutionType '{r.ResolutionType}'. Use 'keepMain', 'keepBranch' or 'custom'.")
            },
            r.CustomValue)).ToList();
    }

    /// <summary>
    /// Serializes a two-field reply, for example {status: "merged", id: "&lt;branchId as
    /// given&gt;"}. It is used by the branch actions that return no entity.
    /// </summary>
    private static string Status(string status, string? id) => JsonSerializer.Serialize(new { status, id }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Every text field is nullable, so an item with a missing property still deserializes and
    /// ParseConflictResolutions can report which field is absent.
    /// </summary>
    private sealed record ConflictResolutionJson(Guid EntityPublicId, string? EntityType, string? Field, string? ResolutionType, string? CustomValue);

    /// <summary>
    /// Lists a spec's merge requests and reshapes each item with Project before serializing.
    /// </summary>
    [McpServerTool(Name = "list_merge_requests")]
    [Description("List the merge requests of a spec with their status (open, inReview, approved, merged, rejected, closed) and how many of the assigned reviewers have approved. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListMergeRequests(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        var result = await mediator.Send(new GetMergeRequestsQuery(
            ctx.OrgId,
            ctx.ProjectId,
            ctx.SpecId,
            ctx.UserId), cancellationToken);

        // The Select is lazy and runs when the serializer enumerates it, mapping each
        // MergeRequestDto through Project.
        return JsonSerializer.Serialize(new
        {
            mergeRequests = result.Items.Select(Project),
            totalCount = result.TotalCount
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Fetches one merge request detail. It optionally adds the audit trail export, which is
    /// fetched as a separate query.
    /// </summary>
    [McpServerTool(Name = "get_merge_request")]
    [Description("Get one merge request with its reviewers, their decisions and the comment thread. The userId values under reviewers are what manage_merge_request('create') expects. Set includeAuditTrail for the who-did-what history of the spec's merge requests. For what the merge would actually change, use get_branch(includeDiff). Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetMergeRequest(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the merge request")] string mergeRequestId,
        [Description("Also return the audit trail of this spec's merge requests (default false)")] bool includeAuditTrail = false,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        var mr = await mediator.Send(new GetMergeRequestDetailQuery(
            ctx.OrgId,
            ctx.ProjectId,
            ctx.SpecId,
            McpToolHelper.ParseGuid(mergeRequestId, nameof(mergeRequestId)),
            ctx.UserId), cancellationToken);

        string? auditTrail = null;

        if (includeAuditTrail)
        {
            // The export query takes no merge request ID, so it covers all merge requests of the
            // spec, not just the one requested. It asks for the "json" format.
            var export = await mediator.Send(new ExportMergeRequestAuditTrailQuery(
                ctx.OrgId,
                ctx.ProjectId,
                ctx.SpecId,
                "json"), cancellationToken);

            // The exported bytes are decoded as UTF-8 and embedded as a string. The audit trail
            // therefore appears as a JSON string inside the reply, not as a nested object.
            auditTrail = Encoding.UTF8.GetString(export.Content);
        }

        // Only the listed detail properties are copied. They keep their property names, which
        // McpToolHelper.JsonOptions then formats.
        return JsonSerializer.Serialize(
            new
            {
                mergeRequest = new { mr.Id, mr.Title, mr.Description, mr.Status, mr.BranchId, mr.BranchName, mr.CreatedAt, mr.CreatedBy, mr.RequiresExplicitApproval, mr.Reviewers, mr.Comments },
                auditTrail
            }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches 'create' or 'close'. Each action requires a different ID: branchId for create,
    /// mergeRequestId for close.
    /// </summary>
    [McpServerTool(Name = "manage_merge_request")]
    [Description("Open or close a merge request for a branch. 'create' needs branchId, title and at least one reviewer — pass reviewerUserIds as a comma-separated list of the numeric user ids from get_merge_request or the project's members. Only one open merge request per branch is allowed. 'close' abandons it without merging. Reviewing is review_merge_request, merging is merge_merge_request. Requires project context.")]
    [RequireMcpPermission("specs:branch")]
    public static async Task<string> ManageMergeRequest(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What to do: 'create' or 'close'")] string action,
        [Description("Public ID (GUID) of the branch — required for 'create'")] string? branchId = null,
        [Description("Public ID (GUID) of the merge request — required for 'close'")] string? mergeRequestId = null,
        [Description("Title — required for 'create'")] string? title = null,
        [Description("Optional description")] string? description = null,
        [Description("Numeric user IDs of the reviewers, comma-separated — required for 'create'")] string? reviewerUserIds = null,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Arguments are evaluated in order: branchId, title, then reviewerUserIds.
                // ParseUserIds runs only after RequiredText has accepted the reviewer text.
                var mr = await mediator.Send(new CreateMergeRequestCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(branchId, nameof(branchId), action),
                    McpToolHelper.RequiredText(title, nameof(title), action),
                    description,
                    ParseUserIds(McpToolHelper.RequiredText(reviewerUserIds, nameof(reviewerUserIds), action)),
                    ctx.UserId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "created", id = mr.Id, title = mr.Title, mrStatus = mr.Status, reviewerCount = mr.ReviewerCount }, McpToolHelper.JsonOptions);
            }

            case "close":
            {
                await mediator.Send(new CloseMergeRequestCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    McpToolHelper.RequiredGuid(mergeRequestId, nameof(mergeRequestId), action),
                    ctx.UserId), cancellationToken);

                // Echoes the mergeRequestId text as passed, not the parsed GUID.
                return JsonSerializer.Serialize(new { status = "closed", id = mergeRequestId }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create' or 'close'.");
        }
    }

    /// <summary>
    /// Handles review decisions and comments on a merge request. The two decision actions share one
    /// command; a comment goes through a separate command that returns the new comment.
    /// </summary>
    [McpServerTool(Name = "review_merge_request")]
    [Description("Review a merge request. 'approve' and 'request_changes' count as your review decision and you must be one of its assigned reviewers; the merge request flips to approved once enough reviewers approved (see get_merge_policy → minReviewers). 'comment' only adds to the thread and can anchor on an entity and field. Requires project context.")]
    [RequireMcpPermission("specs:review")]
    public static async Task<string> ReviewMergeRequest(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the merge request")] string mergeRequestId,
        [Description("What to do: 'approve', 'request_changes' or 'comment'")] string action,
        [Description("Review note, or the comment body — required for 'comment'")] string? comment = null,
        [Description("For 'comment': public ID (GUID) of the comment being replied to")] string? parentCommentId = null,
        [Description("For 'comment': the entity the comment is about, e.g. 'endpoint' or 'schema'")] string? entityType = null,
        [Description("For 'comment': public ID (GUID) of that entity")] string? entityId = null,
        [Description("For 'comment': the field the comment is about")] string? field = null,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);
        // The ID is parsed before the action switch, so a bad mergeRequestId is reported even when
        // the action is invalid.
        var mrGuid = McpToolHelper.ParseGuid(mergeRequestId, nameof(mergeRequestId));

        switch (action.ToLowerInvariant())
        {
            // Both decisions send the same command and differ only in the ReviewStatus value. The
            // optional comment is passed through as the review note.
            case "approve" or "request_changes":
            {
                // The case-insensitive comparison matches the lower-casing in the switch.
                // 'APPROVE' gives Approved, and the only other value that reaches this case is
                // request_changes.
                var decision = action.Equals("approve", StringComparison.OrdinalIgnoreCase)
                    ? ReviewStatus.Approved
                    : ReviewStatus.ChangesRequested;

                await mediator.Send(new ReviewMergeRequestCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    mrGuid,
                    decision,
                    comment,
                    ctx.UserId), cancellationToken);

                // Unlike the other replies in this class, id here is the parsed GUID rather than
                // the caller's text.
                return JsonSerializer.Serialize(new
                {
                    status = decision == ReviewStatus.Approved ? "approved" : "changes_requested",
                    id = mrGuid
                }, McpToolHelper.JsonOptions);
            }

            case "comment":
            {
                // The optional parent and entity IDs are parsed only when not null. An empty
                // string is still handed to ParseGuid.
                var created = await mediator.Send(new AddMergeRequestCommentCommand(
                    ctx.OrgId,
                    ctx.ProjectId,
                    ctx.SpecId,
                    mrGuid,
                    McpToolHelper.RequiredText(comment, nameof(comment), action),
                    parentCommentId is null ? null : McpToolHelper.ParseGuid(parentCommentId, nameof(parentCommentId)),
                    entityType,
                    entityId is null ? null : McpToolHelper.ParseGuid(entityId, nameof(entityId)),
                    field,
                    ctx.UserId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "commented", id = created.Id }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'approve', 'request_changes' or 'comment'.");
        }
    }

    /// <summary>
    /// Sends a single merge command. This tool does no approval or policy checks of its own before
    /// sending.
    /// </summary>
    [McpServerTool(Name = "merge_merge_request")]
    [Description("Merge an approved merge request into main. The merge request must already be approved — that happens through review_merge_request, there is no separate approve step — and the merge policy must be satisfied. Requires project context.")]
    [RequireMcpPermission("specs:merge")]
    public static async Task<string> MergeMergeRequest(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the merge request")] string mergeRequestId,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        await mediator.Send(new MergeMergeRequestCommand(
            ctx.OrgId,
            ctx.ProjectId,
            ctx.SpecId,
            McpToolHelper.ParseGuid(mergeRequestId, nameof(mergeRequestId)),
            ctx.UserId), cancellationToken);

        // Echoes the mergeRequestId text as passed in.
        return JsonSerializer.Serialize(new { status = "merged", id = mergeRequestId }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Flattens a MergeRequestDto into the list shape. Status is renamed to mrStatus, and the
    /// reviewer and approval counts are included so the list shows approval progress without a
    /// detail call.
    /// </summary>
    private static object Project(MergeRequestDto mr) => new
    {
        id = mr.Id,
        title = mr.Title,
        description = mr.Description,
        mrStatus = mr.Status,
        branchId = mr.BranchId,
        branchName = mr.BranchName,
        createdAt = mr.CreatedAt,
        createdBy = mr.CreatedBy,
        requiresExplicitApproval = mr.RequiresExplicitApproval,
        reviewerCount = mr.ReviewerCount,
        approvedCount = mr.ApprovedCount
    };

    /// <summary>
    /// Parses text such as '12, 7,,30' into [12, 7, 30]; any non-numeric entry like 'abc' throws
    /// and names the entry. Duplicates are kept.
    /// </summary>
    private static List<long> ParseUserIds(string value)
    {
        var ids = value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => long.TryParse(part, out var id)
                ? id
                : throw new McpContextException($"Invalid reviewerUserIds entry '{part}'. Expected numeric user IDs, comma-separated."))
            .ToList();

        // This catches input that contains only separators or spaces, such as ', ,', which
        // RequiredText may accept but which yields no IDs.
        if (ids.Count == 0)
        {
            throw new McpContextException("reviewerUserIds must contain at least one user ID.");
        }

        return ids;
    }

    /// <summary>
    /// Reads the spec's merge policy and returns it unchanged, wrapped under the name policy.
    /// </summary>
    [McpServerTool(Name = "get_merge_policy")]
    [Description("Get the merge policy of a spec: how many reviewers a merge request needs and which guards apply. isDefault true means no policy was configured and these are the defaults. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetMergePolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        var policy = await mediator.Send(new GetMergePolicyQuery(
            ctx.OrgId,
            ctx.ProjectId,
            ctx.SpecId,
            ctx.UserId), cancellationToken);

        return JsonSerializer.Serialize(new { policy }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Builds a full replacement policy. Values the caller supplies are merged over the current
    /// ones, so every field of the command is always filled.
    /// </summary>
    [McpServerTool(Name = "update_merge_policy")]
    [Description("Change the merge policy of a spec. This REPLACES the policy — values you omit are carried over from the current one, so you can change minReviewers alone. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> UpdateMergePolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("How many reviewers must approve before a merge request can be merged")] int? minReviewers = null,
        [Description("Require an admin review when the merge request carries breaking changes")] bool? requireAdminForBreaking = null,
        [Description("Merge automatically once approved if there are no breaking changes")] bool? autoMergeIfNoBreaking = null,
        [Description("Refuse to merge while conflicts are unresolved")] bool? requireAllConflictsResolved = null,
        CancellationToken cancellationToken = default)
    {
        var ctx = Resolve(server, sessionStore, currentUser, specId);

        // The current policy is read first so that each omitted argument falls back to its present
        // value. For example, passing only minReviewers=2 keeps the other three settings as they
        // are.
        var current = await mediator.Send(new GetMergePolicyQuery(ctx.OrgId, ctx.ProjectId, ctx.SpecId, ctx.UserId), cancellationToken);

        var policy = await mediator.Send(new UpdateMergePolicyCommand(
            ctx.OrgId,
            ctx.ProjectId,
            ctx.SpecId,
            minReviewers ?? current.MinReviewers,
            requireAdminForBreaking ?? current.RequireAdminForBreaking,
            autoMergeIfNoBreaking ?? current.AutoMergeIfNoBreaking,
            requireAllConflictsResolved ?? current.RequireAllConflictsResolved,
            ctx.UserId), cancellationToken);

        // The reply carries the policy returned by the update command, not the merged input
        // values.
        return JsonSerializer.Serialize(new { status = "updated", policy }, McpToolHelper.JsonOptions);
    }
}
