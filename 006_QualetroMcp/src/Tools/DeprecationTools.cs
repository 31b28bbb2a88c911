/*
 * Exposes the API deprecation lifecycle as MCP tools. Each static method resolves the caller's
 * session scope, checks and normalizes its string arguments, sends one or two MediatR queries or
 * commands, and returns a JSON string built with McpToolHelper.JsonOptions. The listing and policy
 * tools work at organization level: they take the organization from the session and fall back to
 * the current user. The plan, sunset and notification tools go through Resolve, which also
 * requires project context and parses the spec ID. Shared private helpers turn loosely cased text
 * into the canonical entity types, presets and UTC sunset values the commands receive. The class
 * keeps no state, and every input arrives per call through injected parameters.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Infrastructure;
using Qualetro.Modules.ApiDesign.Application.Commands.ApproveDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Commands.CancelDeprecation;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Commands.ForceAdvanceDeprecation;
using Qualetro.Modules.ApiDesign.Application.Commands.NotifyDependentOwners;
using Qualetro.Modules.ApiDesign.Application.Commands.RejectDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Commands.RetireDeprecation;
using Qualetro.Modules.ApiDesign.Application.Commands.SetSunsetAt;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateDeprecationPolicy;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationPolicy;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationTracker;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersionById;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for the deprecation lifecycle: what is deprecated and how
/// close it is to going away, the plan that announced it (propose →
/// review → announce → grace → sunset → retired, or cancelled), and the
/// organization policy it is checked against.
/// </summary>
[McpServerToolType]
public class DeprecationTools
{
    #region Listing

    /// <summary>
    /// This is an organization-wide read that needs no spec or project, so it skips Resolve and
    /// only checks organization context before choosing the organization ID.
    /// </summary>
    [McpServerTool(Name = "list_deprecations"), Description(
        "List everything currently deprecated across the organization — endpoints " +
        "and published versions — with the phase, the sunset date and how many days " +
        "are left. The starting point for 'what do I have to migrate off'. Requires organization context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListDeprecations(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // The context check runs first, so the organization fallback on the next line is reached
        // only once the session has passed it.
        session.RequireOrgContext();

        // The session's organization wins, and the current user's required organization is
        // consulted only when the session carries none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var items = await mediator.Send(new GetDeprecationTrackerQuery(orgId), cancellationToken);

        // count is read from the returned list itself, so it always equals the number of
        // serialized items.
        return JsonSerializer.Serialize(new { items, count = items.Count }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one plan and, on request, its usage, and returns both in one object so a caller can
    /// judge retirement from a single response.
    /// </summary>
    [McpServerTool(Name = "get_deprecation_plan"), Description(
        "Get the deprecation plan of one endpoint or published version, including its " +
        "phase, sunset date, successor and migration guide. Returns null when nothing " +
        "is deprecated. Set includeUsage to also see whether anyone still calls it — " +
        "do that before retiring. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetDeprecationPlan(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What is deprecated: 'endpoint' or 'specVersion'")] string entityType,
        [Description("Public ID (GUID) of that endpoint or version")] string entityId,
        [Description("Also return recent traffic and top consumers (default false)")] bool includeUsage = false,
        [Description("How many days of usage to look back (default 30)")] int usageDaysBack = 30,
        CancellationToken cancellationToken = default)
    {
        // Resolve runs before the entity arguments are touched, so session-context errors and a
        // malformed specId are reported ahead of a bad entityType or entityId.
        var context = Resolve(server, sessionStore, currentUser, specId);
        // Normalizing once means both queries get the same canonical entity type, for example
        // 'SpecVersion' becomes 'specVersion'.
        var kind = ParseEntityType(entityType);
        var entityGuid = McpToolHelper.ParseGuid(entityId, nameof(entityId));

        var plan = await mediator.Send(
            new GetDeprecationPlanQuery(context.ProjectId, context.SpecId, entityGuid, kind), cancellationToken);

        // Stays null unless includeUsage is set, so by default the usage query is never sent.
        object? usage = null;
        if (includeUsage)
        {
            // usageDaysBack is forwarded exactly as given, because this method applies no lower or
            // upper bound to it.
            usage = await mediator.Send(
                new GetDeprecationUsageQuery(context.ProjectId, context.SpecId, entityGuid, kind, usageDaysBack),
                cancellationToken);
        }

        return JsonSerializer.Serialize(new { plan, usage }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// One tool multiplexes three plan operations on the action string, and each branch builds a
    /// different command from the same optional parameters.
    /// </summary>
    [McpServerTool(Name = "manage_deprecation_plan"), Description(
        "Announce, change or take back a deprecation. 'create' needs entityType, " +
        "entityId and sunsetAt, and the organization's policy decides whether a " +
        "migration guide or a successor is mandatory and how far out the sunset must " +
        "be; if the policy requires approval the plan starts as pendingApproval and " +
        "nothing is marked deprecated until review_deprecation_plan approves it. " +
        "'update' can only push sunsetAt further out, never closer. 'cancel' takes the " +
        "deprecation back and un-deprecates the entity — that is different from " +
        "retire_deprecation, which ends it early and keeps it deprecated. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageDeprecationPlan(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What to do: 'create', 'update' or 'cancel'")] string action,
        [Description("What is deprecated: 'endpoint' or 'specVersion' — required for 'create'")] string? entityType = null,
        [Description("Public ID (GUID) of that endpoint or version — required for 'create'")] string? entityId = null,
        [Description("Public ID (GUID) of the plan — required for 'update' and 'cancel'")] string? planId = null,
        [Description("When it goes away, ISO 8601 (e.g. '2027-01-31T00:00:00Z') — required for 'create', and for 'update' only a later date is accepted")] string? sunsetAt = null,
        [Description("Public ID (GUID) of the endpoint that replaces this one")] string? successorEndpointId = null,
        [Description("Public ID (GUID) of the spec that replaces this one")] string? successorSpecId = null,
        [Description("Migration instructions for consumers")] string? migrationGuide = null,
        [Description("For 'update': apply the successor fields, including clearing them when both are omitted (default false — successors stay untouched)")] bool updateSuccessor = false,
        [Description("Throttle the deprecated endpoint as the sunset approaches")] bool? enableRateLimiting = null,
        [Description("By how many percent to throttle, when rate limiting is on")] int? rateLimitReductionPercent = null,
        [Description("Send the RFC 8594 deprecation warning header")] bool? enableWarningHeader = null,
        [Description("Shut the endpoint down automatically at the sunset date")] bool? autoShutdown = null,
        [Description("Days of intermittent shutdown before the hard one, as a warning to consumers")] int? softShutdownDays = null,
        CancellationToken cancellationToken = default)
    {
        // Context is resolved before the action is inspected, so even an unknown action first
        // fails on missing project context or a bad specId.
        var context = Resolve(server, sessionStore, currentUser, specId);
        // Lower-casing makes the action case-insensitive: 'Create', 'CREATE' and 'create' all take
        // the create branch.
        var act = action.ToLowerInvariant();

        switch (act)
        {
            case "create":
            {
                // C# evaluates these arguments left to right, so the entityType helpers run before
                // the entityId helpers, and those before the sunsetAt ones. Whichever throws first
                // decides the error the caller sees, and the command is sent only if all of them
                // succeed.
                var plan = await mediator.Send(new CreateDeprecationPlanCommand(
                    context.ProjectId,
                    context.SpecId,
                    ParseEntityType(McpToolHelper.RequiredText(entityType, nameof(entityType), action)),
                    McpToolHelper.RequiredGuid(entityId, nameof(entityId), action),
                    ParseSunset(McpToolHelper.RequiredText(sunsetAt, nameof(sunsetAt), action)),
                    OptionalGuid(successorEndpointId, nameof(successorEndpointId)),
                    OptionalGuid(successorSpecId, nameof(successorSpecId)),
                    migrationGuide,
                    context.UserId,
                    enableRateLimiting,
                    rateLimitReductionPercent,
                    enableWarningHeader,
                    autoShutdown,
                    softShutdownDays), cancellationToken);
                // Plan trims the returned DTO to status, ID, phase and sunset date, so the caller
                // can see from the phase where the new plan landed.
                return Plan("created", plan);
            }

            // Here only planId goes through RequiredGuid. A null sunsetAt is passed on as null
            // instead of being parsed, and the successor IDs travel alongside updateSuccessor
            // rather than being applied here.
            case "update":
            {
                var plan = await mediator.Send(new UpdateDeprecationPlanCommand(
                    context.ProjectId,
                    context.SpecId,
                    McpToolHelper.RequiredGuid(planId, nameof(planId), action),
                    sunsetAt is null ? null : ParseSunset(sunsetAt),
                    OptionalGuid(successorEndpointId, nameof(successorEndpointId)),
                    OptionalGuid(successorSpecId, nameof(successorSpecId)),
                    migrationGuide,
                    updateSuccessor,
                    context.UserId,
                    enableRateLimiting,
                    rateLimitReductionPercent,
                    enableWarningHeader,
                    autoShutdown,
                    softShutdownDays), cancellationToken);
                return Plan("updated", plan);
            }

            case "cancel":
            {
                // Cancel sends no entity data, so the plan ID together with the spec and project
                // scope is all the command gets.
                await mediator.Send(new CancelDeprecationCommand(
                    context.ProjectId,
                    context.SpecId,
                    McpToolHelper.RequiredGuid(planId, nameof(planId), action),
                    context.UserId), cancellationToken);
                // Echoes planId as the caller sent it rather than the parsed GUID, so the text
                // matches the request exactly.
                return JsonSerializer.Serialize(new { status = "cancelled", planId }, McpToolHelper.JsonOptions);
            }

            default:
                // Any action other than the three recognized ones ends here with an
                // McpContextException listing them.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'cancel'.");
        }
    }

    /// <summary>
    /// Reviewing declares specs:publish rather than the specs:write used to create or change a
    /// plan.
    /// </summary>
    [McpServerTool(Name = "review_deprecation_plan"), Description(
        "Approve or reject a deprecation plan that is waiting for approval. Approving " +
        "is what actually marks the endpoint or version as deprecated and starts the " +
        "clock. Rejecting is final and needs a comment. Requires project context.")]
    [RequireMcpPermission("specs:publish")]
    public static async Task<string> ReviewDeprecationPlan(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the deprecation plan")] string planId,
        [Description("What to do: 'approve' or 'reject'")] string action,
        [Description("Why it was rejected — required for 'reject'")] string? comment = null,
        CancellationToken cancellationToken = default)
    {
        var context = Resolve(server, sessionStore, currentUser, specId);
        // planId is parsed once, before the action is examined, so a malformed ID is reported even
        // when the action is also invalid.
        var planGuid = McpToolHelper.ParseGuid(planId, nameof(planId));

        switch (action.ToLowerInvariant())
        {
            case "approve":
            {
                // Approve needs only the plan and the acting user, and its result goes through
                // Plan, the same trimmed shape as create and update.
                var plan = await mediator.Send(new ApproveDeprecationPlanCommand(
                    context.ProjectId,
                    context.SpecId,
                    planGuid,
                    context.UserId), cancellationToken);
                return Plan("approved", plan);
            }

            case "reject":
            {
                // The comment argument is evaluated only on this branch, so approving never
                // inspects it.
                await mediator.Send(new RejectDeprecationPlanCommand(
                    context.ProjectId,
                    context.SpecId,
                    planGuid,
                    McpToolHelper.RequiredText(comment, nameof(comment), action),
                    context.UserId), cancellationToken);
                // Unlike the cancel and retire responses, this one returns the parsed GUID rather
                // than the raw text.
                return JsonSerializer.Serialize(new { status = "rejected", planId = planGuid }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'approve' or 'reject'.");
        }
    }

    /// <summary>
    /// Declares specs:delete. This method runs no usage check itself and only forwards
    /// confirmActiveConsumers to the command.
    /// </summary>
    [McpServerTool(Name = "retire_deprecation"), Description(
        "End a deprecation early: the entity stays deprecated and the sunset date stops " +
        "mattering. Refuses while consumers called it in the last seven days unless " +
        "confirmActiveConsumers is set — check get_deprecation_plan(includeUsage) first. " +
        "To take a deprecation back instead, use manage_deprecation_plan('cancel'). " +
        "Requires project context.")]
    [RequireMcpPermission("specs:delete")]
    public static async Task<string> RetireDeprecation(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the deprecation plan")] string planId,
        [Description("Retire even though consumers are still calling it (default false)")] bool confirmActiveConsumers = false,
        CancellationToken cancellationToken = default)
    {
        var context = Resolve(server, sessionStore, currentUser, specId);

        // planId is parsed inline while the command is built, after Resolve has already checked
        // the session and specId.
        await mediator.Send(new RetireDeprecationCommand(
            context.ProjectId,
            context.SpecId,
            McpToolHelper.ParseGuid(planId, nameof(planId)),
            context.UserId,
            confirmActiveConsumers), cancellationToken);

        // Echoes the caller's planId string rather than the parsed GUID.
        return JsonSerializer.Serialize(new { status = "retired", planId }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Declares org:manage-governance, the same permission the policy update uses, because
    /// overriding the schedule acts beyond a single project's write rights.
    /// </summary>
    [McpServerTool(Name = "force_advance_deprecation"), Description(
        "Push a deprecation one phase further than its schedule allows — grace period " +
        "to sunset phase, or sunset phase to retired — skipping the checks that hold it " +
        "back. Only from those two phases, and the justification is recorded in the " +
        "audit trail. Requires project context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ForceAdvanceDeprecation(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("What is deprecated: 'endpoint' or 'specVersion'")] string entityType,
        [Description("Public ID (GUID) of that endpoint or version")] string entityId,
        [Description("Why the schedule is being overridden — recorded in the audit trail")] string justification,
        CancellationToken cancellationToken = default)
    {
        var context = Resolve(server, sessionStore, currentUser, specId);

        // This is one of the three commands in this class that also receive the organization ID.
        // justification is not checked for null or blank here and is sent unchanged.
        await mediator.Send(new ForceAdvanceDeprecationCommand(
            context.OrgId,
            context.ProjectId,
            context.SpecId,
            ParseEntityType(entityType),
            McpToolHelper.ParseGuid(entityId, nameof(entityId)),
            justification,
            context.UserId), cancellationToken);

        // Echoes the raw entityId text and returns only a status, because the command result is
        // not read.
        return JsonSerializer.Serialize(new { status = "advanced", entityId }, McpToolHelper.JsonOptions);
    }

    #endregion

    #region Sunset date and consumers

    /// <summary>
    /// Works on the version's plain sunset date, outside the phased plan lifecycle, and is keyed by
    /// versionId rather than by a plan.
    /// </summary>
    [McpServerTool(Name = "set_version_sunset"), Description(
        "Set or clear the sunset date of a published version directly, without a " +
        "deprecation plan. Omit sunsetAt to clear it. This is the plain date on the " +
        "version — the phased lifecycle with approval and usage checks is " +
        "manage_deprecation_plan. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> SetVersionSunset(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        [Description("The sunset date, ISO 8601 — omit to clear it")] string? sunsetAt = null,
        CancellationToken cancellationToken = default)
    {
        var context = Resolve(server, sessionStore, currentUser, specId);

        // A null sunsetAt clears the date. Any other value goes through ParseSunset and is handed
        // over as a UTC DateTime, whereas the plan commands take the DateTimeOffset itself.
        await mediator.Send(new SetSunsetAtCommand(
            context.OrgId,
            context.ProjectId,
            context.SpecId,
            McpToolHelper.ParseGuid(versionId, nameof(versionId)),
            sunsetAt is null ? null : ParseSunset(sunsetAt).UtcDateTime,
            context.UserId), cancellationToken);

        // The status depends only on whether sunsetAt is null, and the response repeats the
        // caller's original string. An input of 02:00 at offset +02:00 comes back as written, even
        // though the command received 00:00 UTC.
        return JsonSerializer.Serialize(
            new { status = sunsetAt is null ? "cleared" : "set", versionId, sunsetAt },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Takes two mediator calls in a fixed order: a version lookup, then the notification.
    /// </summary>
    [McpServerTool(Name = "notify_dependent_owners"), Description(
        "Notify the owners of everything that depends on a version that it is going " +
        "away. Sends real messages — call it once the deprecation is decided, not " +
        "while exploring. Requires project context.")]
    [RequireMcpPermission("specs:publish")]
    public static async Task<string> NotifyDependentOwners(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the spec version")] string versionId,
        CancellationToken cancellationToken = default)
    {
        var context = Resolve(server, sessionStore, currentUser, specId);
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // The version is loaded first because the notification command needs its VersionNumber. If
        // this lookup throws, the second send never happens and no message goes out.
        var version = await mediator.Send(new GetSpecVersionByIdQuery(
            context.ProjectId, context.SpecId, versionGuid, context.UserId), cancellationToken);

        await mediator.Send(new NotifyDependentOwnersCommand(
            context.OrgId,
            context.ProjectId,
            context.SpecId,
            versionGuid,
            version.VersionNumber,
            context.UserId), cancellationToken);

        // Returns the version number from the lookup, so the caller can confirm which version the
        // owners were told about.
        return JsonSerializer.Serialize(
            new { status = "notified", versionId, versionNumber = version.VersionNumber },
            McpToolHelper.JsonOptions);
    }

    #endregion

    #region Policy

    /// <summary>
    /// Resolves the organization exactly as ListDeprecations does and wraps the policy under a
    /// single key.
    /// </summary>
    [McpServerTool(Name = "get_deprecation_policy"), Description(
        "Get the organization's deprecation policy: the minimum grace period, whether " +
        "a migration guide, a successor or an approval is required, and the reminder " +
        "schedule. These are the rules manage_deprecation_plan('create') is checked " +
        "against. Requires organization context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetDeprecationPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var policy = await mediator.Send(new GetDeprecationPolicyQuery(orgId), cancellationToken);

        return JsonSerializer.Serialize(new { policy }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Every parameter is nullable so that a null can reach the command as 'not passed'. This
    /// method does not merge anything with the current policy itself.
    /// </summary>
    [McpServerTool(Name = "update_deprecation_policy"), Description(
        "Change the organization's deprecation policy. Every field is optional and only " +
        "what you pass is changed. Passing preset ('relaxed', 'standard' or 'strict') " +
        "sets grace period, sunset phase and the three requirement flags in one go. " +
        "Applies to every project in the organization. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> UpdateDeprecationPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Shortest allowed time between announcing and sunsetting, in days")] int? minGracePeriodDays = null,
        [Description("How long the sunset phase lasts, in days")] int? sunsetPhaseDays = null,
        [Description("Refuse plans without a migration guide")] bool? requireMigrationGuide = null,
        [Description("Refuse plans without a successor link")] bool? requireSuccessorLink = null,
        [Description("Make new plans wait for approval before anything is marked deprecated")] bool? requireApproval = null,
        [Description("Notify consumers when a deprecation is announced")] bool? notifyOnAnnouncement = null,
        [Description("Send reminders as the sunset approaches")] bool? sendSunsetReminders = null,
        [Description("Reminder offsets in days before sunset, as a JSON array (e.g. '[30,7,1]')")] string? reminderDaysJson = null,
        [Description("Apply a preset: 'relaxed', 'standard' or 'strict'")] string? preset = null,
        CancellationToken cancellationToken = default)
    {
        // Organization context is enough here, and no project or spec is resolved, because the
        // policy spans the whole organization.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Null arguments go through as null. reminderDaysJson is forwarded as raw text because
        // this method neither parses nor validates the JSON array, while preset is checked by
        // ParsePreset before the command is sent.
        await mediator.Send(new UpdateDeprecationPolicyCommand(
            orgId,
            minGracePeriodDays,
            sunsetPhaseDays,
            requireMigrationGuide,
            requireSuccessorLink,
            requireApproval,
            notifyOnAnnouncement,
            sendSunsetReminders,
            reminderDaysJson,
            ParsePreset(preset)), cancellationToken);

        return JsonSerializer.Serialize(new { status = "updated" }, McpToolHelper.JsonOptions);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Builds the shared scope for the project-scoped tools: the acting user, the organization
    /// (session first, then the user), the session's project and the parsed spec ID.
    /// </summary>
    private static DeprecationContext Resolve(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        string specId)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Must come before the constructor below. ProjectPublicId is read with a null-forgiving
        // .Value, which throws InvalidOperationException if the session has no project.
        session.RequireProjectContext();

        // The arguments are evaluated in order, so the user ID is required before the organization
        // fallback, and specId is parsed last, after every session lookup has succeeded.
        return new DeprecationContext(
            currentUser.GetRequiredUserId(),
            session.OrganizationId ?? currentUser.GetRequiredOrganizationId(),
            session.ProjectPublicId!.Value,
            McpToolHelper.ParseGuid(specId, nameof(specId)));
    }

    /// <summary>Accepts the naming the rest of the platform uses, "specVersion".</summary>
    private static string ParseEntityType(string value) => value.ToLowerInvariant() switch
    {
        "endpoint" => "endpoint",
        "specversion" => "specVersion",
        _ => throw new McpContextException($"Invalid entityType '{value}'. Use 'endpoint' or 'specVersion'.")
    };

    /// <summary>
    /// value?.ToLowerInvariant() is null only when value is null, so an omitted preset passes
    /// through as null. 'Strict' is accepted and returned as 'strict', while any unrecognized text
    /// throws.
    /// </summary>
    private static string? ParsePreset(string? value) => value?.ToLowerInvariant() switch
    {
        null => null,
        "relaxed" => "relaxed",
        "standard" => "standard",
        "strict" => "strict",
        _ => throw new McpContextException($"Invalid preset '{value}'. Use 'relaxed', 'standard' or 'strict'.")
    };

    /// <summary>
    /// Parses with invariant culture and AdjustToUniversal, so the result always carries a zero
    /// offset. For example, 02:00 at offset +02:00 becomes 00:00 at offset zero, and text without
    /// an offset is read as the server's local time before conversion.
    /// </summary>
    private static DateTimeOffset ParseSunset(string value)
    {
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            // The message carries the rejected text and a sample format, so the caller can correct
            // the value without other context.
            throw new McpContextException($"Invalid sunsetAt '{value}'. Use ISO 8601, e.g. '2027-01-31T00:00:00Z'.");
        }

        return parsed;
    }

    /// <summary>
    /// Only null counts as absent, and any other string, however short, is handed to ParseGuid and
    /// may throw.
    /// </summary>
    private static Guid? OptionalGuid(string? value, string paramName) =>
        value is null ? null : McpToolHelper.ParseGuid(value, paramName);

    /// <summary>
    /// Projects a plan DTO onto four fields under a caller-chosen status label, shared by create,
    /// update and approve.
    /// </summary>
    private static string Plan(string status, DeprecationPlanDto plan) => JsonSerializer.Serialize(new
    {
        status,
        id = plan.Id,
        phase = plan.Phase,
        sunsetAt = plan.SunsetAt
    }, McpToolHelper.JsonOptions);

    /// <summary>
    /// The scope Resolve produces: UserId and OrgId are numeric IDs, while ProjectId and SpecId are
    /// the public GUIDs the commands are addressed with.
    /// </summary>
    private record DeprecationContext(long UserId, long OrgId, Guid ProjectId, Guid SpecId);

    #endregion
}
