/*
 * Defines two MCP prompts for API lifecycle work. migrate_version loads a spec's existing versions
 * within the session's project and returns a step-by-step guide for creating the target version.
 * run_deprecation loads the organization-wide deprecation tracker, orders it by urgency, counts
 * overdue items and returns a guide to the deprecation tools. Both serialize their data with the
 * shared JSON options and return it inside one user ChatMessage, so the tool calls themselves are
 * left to the model.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationTracker;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersions;
using Qualetro.Modules.Identity.Contracts;
using ModelContextProtocol.Server;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class VersioningPrompts
{
    /// <summary>
    /// Only existing version IDs, numbers and statuses are loaded. The breaking-change analysis
    /// named in the description is handed to tools the prompt tells the model to call.
    /// </summary>
    [McpServerPrompt(Name = "migrate_version"), Description("Guide through creating a new API version with breaking change analysis and migration strategy. Loads existing versions and provides step-by-step migration instructions.")]
    public static async Task<IEnumerable<ChatMessage>> MigrateVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Target version number (e.g., '2.0.0', 'v3')")] string targetVersion,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Required here because the versions query below reads ProjectPublicId with the
        // null-forgiving operator.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // The session's organization comes first, then the user's own, as in the testing prompts.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // The summary covers only the Items this query returns for the arguments 0 and 50, not
        // necessarily every version of the spec.
        var versions = await mediator.Send(
            new GetSpecVersionsQuery(orgId, session.ProjectPublicId!.Value, specGuid, userId, 0, 50),
            cancellationToken);

        var versionSummary = JsonSerializer.Serialize(
            versions.Items.Select(v => new { v.Id, v.VersionNumber, v.Status }),
            McpToolHelper.JsonOptions);

        // targetVersion goes into the text verbatim in two places. Nothing here checks its format,
        // so '2.0.0' and 'v3' are treated alike.
        return
        [
            new ChatMessage(
                ChatRole.User,
                $$"""
                Guide me through creating version {{targetVersion}} of this API specification.

                Existing Versions:
                {{versionSummary}}

                Migration Steps:

                1. **Analyze Current State**:
                   - Use `get_breaking_changes` between the latest published and draft version (if available)
                   - Use `lint_spec` to identify current quality issues

                2. **Create New Version**:
                   - Use `create_version` to create version {{targetVersion}} based on the latest published version
                   - This copies all endpoints, schemas, and configurations

                3. **Apply Changes**:
                   - Make the necessary breaking and non-breaking changes
                   - Update endpoint paths, request/response schemas, parameters
                   - Remove deprecated endpoints

                4. **Document Changes**:
                   - Use `generate_changelog` to create a structured changelog
                   - Use `get_breaking_changes` to identify all breaking changes between versions

                5. **Validate**:
                   - Run `validate_spec` and `lint_spec` on the new version
                   - Fix any violations

                6. **Review & Publish**:
                   - Review the changelog and breaking changes summary
                   - Use `publish_version` when ready

                Best Practices:
                - Deprecate before removing (use deprecated flag on endpoints)
                - Provide migration guides for breaking changes
                - Keep the previous version available during transition
                - Update documentation for the new version
                """)
        ];
    }

    /// <summary>
    /// Takes no arguments besides the injected services, because the scope is the whole
    /// organization rather than one spec or project.
    /// </summary>
    [McpServerPrompt(Name = "run_deprecation"), Description("Walk a deprecation through its lifecycle — announce, notify consumers, advance, retire. Loads everything the organization currently has deprecated and the rules it is checked against.")]
    public static async Task<IEnumerable<ChatMessage>> RunDeprecation(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Only organization context is required, since the tracker query is keyed by organization
        // alone and no project ID is read.
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The result is used as a collection: its Count gives the total, and it is sorted and
        // filtered below without a further query.
        var tracker = await mediator.Send(new GetDeprecationTrackerQuery(orgId), cancellationToken);

        // Sorting by days to sunset puts overdue items first and ones with no sunset date last,
        // because null is mapped to int.MaxValue. For example, -3, null and 10 come out as -3, 10,
        // null.
        var trackerJson = JsonSerializer.Serialize(
            tracker.OrderBy(i => i.DaysUntilSunset ?? int.MaxValue), McpToolHelper.JsonOptions);
        // The pattern is < 0 is false for null, so items without a sunset date are never counted.
        // With -2, 0, 5 and null the count is 1, and an item at exactly 0 days is not yet overdue.
        var overdue = tracker.Count(i => i.DaysUntilSunset is < 0);

        // The overdue clause is added only when the count is positive. Four items with one overdue
        // end the sentence with ", 1 of them past their sunset date", while zero overdue leaves
        // just "4 are currently deprecated."
        return
        [
            new ChatMessage(
                ChatRole.User,
                $$"""
                Walk through this organization's deprecations. {{tracker.Count}} are currently
                deprecated{{(overdue > 0 ? $", {overdue} of them past their sunset date" : "")}}.

                Deprecated endpoints and versions:
                {{trackerJson}}

                Start with `get_deprecation_policy` — the minimum grace period, whether a migration
                guide, a successor or an approval is mandatory, and the reminder schedule. Every
                announcement below is checked against it, so read it before writing one.

                **To announce a new deprecation:**
                1. `manage_deprecation_plan(action: 'create', …)` with entityType, entityId and
                   sunsetAt. If the policy requires approval, the plan starts as `pendingApproval`
                   and **nothing is marked deprecated yet** — `review_deprecation_plan(action:
                   'approve')` is what starts the clock.
                2. Give consumers somewhere to go: a successor and a migration guide. If the policy
                   makes them mandatory the create call fails without them, which is the point.
                3. `notify_dependent_owners` once the deprecation is decided. It sends real
                   messages — not something to call while still exploring options.

                **To move an existing one along:**
                - `get_deprecation_plan(includeUsage: true)` first, always. It answers the only
                  question that matters before shutting something off: is anyone still calling it.
                - `manage_deprecation_plan(action: 'update')` can only push `sunsetAt` **further
                  out**, never closer. Bringing a sunset forward is not possible by design.
                - `force_advance_deprecation` skips a phase and needs a justification that goes into
                  the audit trail. It works from the grace period and the sunset phase only.

                **To end one — three different things, easy to confuse:**
                - `manage_deprecation_plan(action: 'cancel')` takes the deprecation **back**: the
                  entity is no longer deprecated at all.
                - `retire_deprecation` ends it **early** and the entity **stays** deprecated. It
                  refuses while consumers called it within the last seven days unless
                  `confirmActiveConsumers` is set — check the usage first rather than forcing it.
                - `set_version_sunset` only sets the plain date on a published version, without any
                  of the phased lifecycle, approval or usage checks. Use it when there is no plan.

                Report per item: which phase it is in, how many days are left, whether consumers are
                still calling it, and what the next action should be. Call out anything past its
                sunset date that nobody has retired.
                """)
        ];
    }
}
