/*
 * Exposes style guide and governance operations as MCP tools. Each public static method resolves
 * the caller's organization from the MCP session, and for project-scoped tools the active project
 * as well. It then turns its string arguments into a MediatR query or command and serializes the
 * handler's result with the shared McpToolHelper.JsonOptions into the string reply. Invalid
 * actions, values and argument combinations throw McpContextException before anything is sent to
 * the mediator. Private helpers at the bottom resolve context, parse severities, naming
 * conventions, bulk JSON and score weights, and shape the custom-rule reply.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Mcp;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkUpdateOrgStyleGuideRuleSeverities;
using Qualetro.Modules.ApiDesign.Application.Commands.CalculateGovernanceScore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateCustomStyleGuideRule;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteCustomStyleGuideRule;
using Qualetro.Modules.ApiDesign.Application.Commands.ResetOrgStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Application.Commands.ResetProjectStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Application.Commands.ResolveGovernanceAlert;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateCustomStyleGuideRule;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateGovernanceConfig;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgStyleGuideConfig;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Application.Queries.GetCustomStyleGuideRules;
using Qualetro.Modules.ApiDesign.Application.Queries.GetGovernanceAlerts;
using Qualetro.Modules.ApiDesign.Application.Queries.GetGovernanceConfig;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgGovernanceScore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideCategories;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideConfig;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectStyleGuideRules;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Every tool method is static. Parameters typed McpServer, McpSessionStore, ICurrentUserService,
/// IMediator and CancellationToken are supplied by the host, while the described parameters come
/// from the tool call's arguments.
/// </summary>
[McpServerToolType]
public class StyleGuideTools
{
    // ═══ Style guide ═══

    [McpServerTool(Name = "list_project_style_guide_rules"), Description(
        "List the style guide rules as they apply in this project: the built-in default, "
        + "the organization override, the project override and the effective severity of "
        + "each, plus the organization's custom rules. Use get_style_guide_rules for the "
        + "organization-level view. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListProjectStyleGuideRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // ResolveProject also picks the organization: the session's OrganizationId is used when
        // set, and the current user's organization otherwise. ProjectPublicId is read with the
        // null-forgiving operator after that call has run RequireProjectContext; if it were null,
        // .Value would throw InvalidOperationException.
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);

        var rules = await mediator.Send(
            new GetProjectStyleGuideRulesQuery(orgId, session.ProjectPublicId!.Value), cancellationToken);

        // count repeats rules.Count so a client gets the total without counting the array.
        return JsonSerializer.Serialize(new { rules, count = rules.Count }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches on action, compared after ToLowerInvariant, so 'SET' and 'Reset' are accepted
    /// too. 'set' writes one or both override axes; 'reset' ignores severity and namingConvention
    /// entirely.
    /// </summary>
    [McpServerTool(Name = "manage_project_style_guide_rule"), Description(
        "Override a style guide rule for this project, or drop the override again. 'set' "
        + "needs at least one of severity ('off', 'info', 'warning' or 'error' — 'off' is "
        + "how a rule is switched off) and namingConvention ('kebab-case', 'camelCase', "
        + "'PascalCase', 'lowercase', or 'default' to drop just that axis). 'reset' removes "
        + "the whole project override, both axes, and falls back to the organization's "
        + "setting. Rule IDs come from list_project_style_guide_rules. Requires project "
        + "context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageProjectStyleGuideRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Rule ID, e.g. 'path-must-be-kebab-case' or 'custom-<guid>'")] string ruleId,
        [Description("What to do: 'set' or 'reset'")] string action,
        [Description("Severity: 'off', 'info', 'warning' or 'error'")] string? severity = null,
        [Description("Naming convention for rules that support one: 'kebab-case', 'camelCase', 'PascalCase', 'lowercase', or 'default' to drop the override")] string? namingConvention = null,
        CancellationToken cancellationToken = default)
    {
        var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
        // Read once here because both branches send the same project ID.
        var projectGuid = session.ProjectPublicId!.Value;

        switch (action.ToLowerInvariant())
        {
            case "set":
                // Runs before either value is parsed. Severity null with namingConvention
                // 'default' passes, and sends a request that only drops the naming axis.
                RequireOneAxis(severity, namingConvention);
                // ParseSeverity and ParseNamingConvention run while the command is built, so a
                // value such as severity 'critical' throws before Send. An omitted axis is passed
                // on as null.
                var updated = await mediator.Send(new UpdateProjectStyleGuideRuleSeverityCommand(
                    orgId, projectGuid, ruleId, ParseSeverity(severity), userId,
                    ParseNamingConvention(namingConvention)), cancellationToken);
                // The reply uses the effective values from the handler's result rather than the
                // inputs, so the caller sees what actually applies after the change.
                return JsonSerializer.Serialize(new
                {
                    status = "set",
                    ruleId = updated.RuleId,
                    effectiveSeverity = updated.EffectiveSeverity,
                    effectiveNamingConvention = updated.EffectiveNamingConvention,
                }, McpToolHelper.JsonOptions);

            case "reset":
                await mediator.Send(new ResetProjectStyleGuideRuleSeverityCommand(
                    orgId, projectGuid, ruleId, userId), cancellationToken);
                // Echoes the ruleId exactly as the caller passed it, because the reset command's
                // result is not used.
                return JsonSerializer.Serialize(new { status = "reset", ruleId },
                    McpToolHelper.JsonOptions);

            default:
                // Reached for any other action, including an empty string.
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'set' or 'reset'.");
        }
    }

    /// <summary>
    /// ruleId is optional in the signature because 'bulk_set' does not use it; 'set' and 'reset'
    /// enforce it through RequiredText. Each case has its own braces so the locals id and updated
    /// can be declared again in the next case.
    /// </summary>
    [McpServerTool(Name = "manage_org_style_guide_rule"), Description(
        "Override style guide rules for the whole organization, or drop the overrides. "
        + "'set' needs ruleId and at least one of severity ('off', 'info', 'warning', "
        + "'error') and namingConvention ('kebab-case', 'camelCase', 'PascalCase', "
        + "'lowercase', or 'default' to drop that axis). 'reset' removes the whole override "
        + "for one rule. 'bulk_set' takes rulesJson, a JSON array of {ruleId, severity} — "
        + "severity only, and it validates every entry before writing any. Projects can "
        + "still override on top. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgStyleGuideRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'set', 'reset' or 'bulk_set'")] string action,
        [Description("Rule ID — required for 'set' and 'reset'")] string? ruleId = null,
        [Description("Severity: 'off', 'info', 'warning' or 'error'")] string? severity = null,
        [Description("Naming convention: 'kebab-case', 'camelCase', 'PascalCase', 'lowercase', or 'default' to drop the override")] string? namingConvention = null,
        [Description("For 'bulk_set': a JSON array of {\"ruleId\":\"…\",\"severity\":\"…\"}")] string? rulesJson = null,
        CancellationToken cancellationToken = default)
    {
        // The session itself is discarded because org-level overrides need no project ID.
        var (_, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);

        switch (action.ToLowerInvariant())
        {
            case "set":
            {
                // The action is passed to RequiredText so its message can name the action that
                // needed the ruleId.
                var id = McpToolHelper.RequiredText(ruleId, nameof(ruleId), action);
                // Same at-least-one-axis rule as the project tool; the organization check has
                // already passed by this point.
                RequireOneAxis(severity, namingConvention);
                var updated = await mediator.Send(new UpdateOrgStyleGuideRuleSeverityCommand(
                    orgId, id, ParseSeverity(severity), userId,
                    ParseNamingConvention(namingConvention)), cancellationToken);
                return JsonSerializer.Serialize(new
                {
                    status = "set",
                    ruleId = updated.RuleId,
                    effectiveSeverity = updated.EffectiveSeverity,
                    effectiveNamingConvention = updated.EffectiveNamingConvention,
                }, McpToolHelper.JsonOptions);
            }

            case "reset":
            {
                var id = McpToolHelper.RequiredText(ruleId, nameof(ruleId), action);
                await mediator.Send(new ResetOrgStyleGuideRuleSeverityCommand(orgId, id, userId),
                    cancellationToken);
                // Echoes the value RequiredText returned, not the raw parameter.
                return JsonSerializer.Serialize(new { status = "reset", ruleId = id },
                    McpToolHelper.JsonOptions);
            }

            case "bulk_set":
            {
                // ParseBulkRules checks every entry before this single command is sent. For
                // example, [{"ruleId":"a","severity":"error"},{"ruleId":"b"}] throws on the second
                // entry and nothing is written.
                var rules = ParseBulkRules(McpToolHelper.RequiredText(rulesJson, nameof(rulesJson), action));
                var updated = await mediator.Send(
                    new BulkUpdateOrgStyleGuideRuleSeveritiesCommand(orgId, rules, userId),
                    cancellationToken);
                // status is 'set' as in the single-rule case. Each rule is reduced to RuleId and
                // EffectiveSeverity, since the bulk input carries no naming convention.
                return JsonSerializer.Serialize(new
                {
                    status = "set",
                    count = updated.Count,
                    rules = updated.Select(r => new { r.RuleId, r.EffectiveSeverity }),
                }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'set', 'reset' or 'bulk_set'.");
        }
    }

    /// <summary>
    /// Needs only the organization. It runs two queries one after the other and returns both in one
    /// object, so the reply holds the on/off and enforcement flags next to the per-category rule
    /// counts.
    /// </summary>
    [McpServerTool(Name = "get_org_style_guide_settings"), Description(
        "Get whether the style guide is enabled for the organization and whether it blocks "
        + "publishing, together with the rules grouped by category and how many are active "
        + "in each. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> GetOrgStyleGuideSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // Neither the session nor the user ID is used by these read-only queries.
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        var config = await mediator.Send(new GetOrgStyleGuideConfigQuery(orgId), cancellationToken);
        var categories = await mediator.Send(
            new GetOrgStyleGuideCategoriesQuery(orgId), cancellationToken);

        return JsonSerializer.Serialize(new { config, categories }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Both flags are nullable and go to the command as given. For example, passing only
    /// enforceOnPublish=true sends isEnabled as null.
    /// </summary>
    [McpServerTool(Name = "update_org_style_guide_config"), Description(
        "Turn the organization's style guide on or off, and decide whether violations block "
        + "publishing. Only what you pass is changed. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> UpdateOrgStyleGuideConfig(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Whether the style guide is applied at all")] bool? isEnabled = null,
        [Description("Whether violations block publishing a version")] bool? enforceOnPublish = null,
        CancellationToken cancellationToken = default)
    {
        var (_, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);

        var updated = await mediator.Send(
            new UpdateOrgStyleGuideConfigCommand(orgId, isEnabled, enforceOnPublish, userId),
            cancellationToken);

        // The reply carries the handler's returned config, not the arguments, so omitted flags
        // show their current values.
        return JsonSerializer.Serialize(new { status = "updated", config = updated },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The ruleIds listed here have the 'custom-&lt;guid&gt;' form that
    /// manage_project_style_guide_rule and manage_org_style_guide_rule accept, unlike the bare GUID
    /// that update and delete take.
    /// </summary>
    [McpServerTool(Name = "list_custom_style_guide_rules"), Description(
        "List the organization's own style guide rules with their conditions. The ruleId of "
        + "each ('custom-<guid>') is what the severity tools take. Requires organization "
        + "context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListCustomStyleGuideRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        var rules = await mediator.Send(new GetCustomStyleGuideRulesQuery(orgId), cancellationToken);

        return JsonSerializer.Serialize(new { rules, count = rules.Count },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// 'create' demands name, category, target, conditionType and conditionField through
    /// RequiredText. 'update' only requires a GUID ruleId and forwards every other field as given,
    /// null included. Neither branch checks the conditionField or target combinations from the
    /// description.
    /// </summary>
    [McpServerTool(Name = "manage_custom_style_guide_rule"), Description(
        "Create or change one of the organization's own style guide rules. A rule tests "
        + "one field of one target: target is 'specification', 'endpoint' or 'schema'; "
        + "conditionField depends on it (endpoint: path, summary, description, operationId, "
        + "method — schema: name, description, properties — specification: name, version, "
        + "description, serverUrl, contactEmail, licenseIdentifier); conditionType is "
        + "'regex', 'contains', 'equals' or 'exists', and conditionValue is required for "
        + "all but 'exists'. 'create' needs name, category ('naming', 'completeness', "
        + "'bestPractice', 'security', 'structural'), target, conditionType and "
        + "conditionField. 'update' changes only what you pass. Deleting is "
        + "delete_custom_style_guide_rule. Requires organization context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ManageCustomStyleGuideRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create' or 'update'")] string action,
        [Description("Public ID (GUID) of the rule — required for 'update'")] string? ruleId = null,
        [Description("Rule name, 2–100 characters — required for 'create'")] string? name = null,
        [Description("Optional description of what the rule checks")] string? description = null,
        [Description("Category: 'naming', 'completeness', 'bestPractice', 'security' or 'structural' — required for 'create'")] string? category = null,
        [Description("Severity: 'off', 'info', 'warning' or 'error' (defaults to warning)")] string? severity = null,
        [Description("What it applies to: 'specification', 'endpoint' or 'schema' — required for 'create'")] string? target = null,
        [Description("How it tests: 'regex', 'contains', 'equals' or 'exists' — required for 'create'")] string? conditionType = null,
        [Description("Which field it tests — required for 'create', valid values depend on target")] string? conditionField = null,
        [Description("What it tests against — required unless conditionType is 'exists'")] string? conditionValue = null,
        [Description("For 'update': whether the rule is active")] bool? isEnabled = null,
        CancellationToken cancellationToken = default)
    {
        var (_, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // The RequiredText calls are evaluated in argument order while the command is
                // built, so the first missing field, starting with name, throws before Send.
                // description and conditionValue are forwarded unchecked, even when conditionType
                // is 'exists'.
                var rule = await mediator.Send(new CreateCustomStyleGuideRuleCommand(
                    orgId,
                    McpToolHelper.RequiredText(name, nameof(name), action),
                    description,
                    McpToolHelper.RequiredText(category, nameof(category), action),
                    ParseSeverity(severity),
                    McpToolHelper.RequiredText(target, nameof(target), action),
                    McpToolHelper.RequiredText(conditionType, nameof(conditionType), action),
                    McpToolHelper.RequiredText(conditionField, nameof(conditionField), action),
                    conditionValue,
                    userId), cancellationToken);
                // Rule() keeps only status, the public and rule IDs, name and severity, so the
                // reply omits the conditions that were just written.
                return Rule("created", rule);
            }

            case "update":
            {
                // ruleId must parse as a GUID here, not the 'custom-<guid>' form the severity
                // tools use. A null severity stays null through ParseSeverity, so only a supplied
                // severity is validated.
                var rule = await mediator.Send(new UpdateCustomStyleGuideRuleCommand(
                    orgId,
                    McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), action),
                    name,
                    description,
                    category,
                    ParseSeverity(severity),
                    target,
                    conditionType,
                    conditionField,
                    conditionValue,
                    isEnabled,
                    userId), cancellationToken);
                return Rule("updated", rule);
            }

            default:
                // An unknown action throws before any required field is looked at.
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create' or 'update'.");
        }
    }

    /// <summary>
    /// Needs organization context and the 'specs:delete' permission, while creating and updating
    /// need 'specs:write'.
    /// </summary>
    [McpServerTool(Name = "delete_custom_style_guide_rule"), Description(
        "Delete one of the organization's own style guide rules. Every project stops being "
        + "checked against it. Requires organization context.")]
    [RequireMcpPermission("specs:delete")]
    public static async Task<string> DeleteCustomStyleGuideRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the rule")] string ruleId,
        CancellationToken cancellationToken = default)
    {
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);
        // A ruleId that is not a GUID is rejected before the delete command is built.
        var ruleGuid = McpToolHelper.ParseGuid(ruleId, nameof(ruleId));

        await mediator.Send(new DeleteCustomStyleGuideRuleCommand(orgId, ruleGuid), cancellationToken);

        // Echoes the parsed Guid, which System.Text.Json writes in its standard hyphenated form
        // rather than the caller's original text.
        return JsonSerializer.Serialize(new { status = "deleted", ruleId = ruleGuid },
            McpToolHelper.JsonOptions);
    }

    // ═══ Governance ═══

    [McpServerTool(Name = "get_governance_config"), Description(
        "Get the organization's governance thresholds and the four weights the quality "
        + "score is built from. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> GetGovernanceConfig(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        var config = await mediator.Send(new GetGovernanceConfigQuery(orgId), cancellationToken);

        // The config is wrapped in an object so the reply is a named property, not a bare value.
        return JsonSerializer.Serialize(new { config }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Every argument is nullable and forwarded as given. The weights are the only ones checked
    /// here, as a group, by ValidateWeights.
    /// </summary>
    [McpServerTool(Name = "update_governance_config"), Description(
        "Change the organization's governance thresholds. Only what you pass is changed — "
        + "with one exception: the five score weights are all-or-nothing and must add up "
        + "to exactly 100. Pass all five together or none; a partial set is rejected here, "
        + "because the server would silently ignore it. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> UpdateGovernanceConfig(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Quality score below which a spec raises an alert (0–100)")] int? minQualityScore = null,
        [Description("Raise an alert when a version introduces breaking changes")] bool? alertOnBreakingChanges = null,
        [Description("After how many days an untouched draft counts as stale")] int? staleDraftDays = null,
        [Description("Minimum documentation coverage in percent (0–100)")] int? minDocCoverage = null,
        [Description("Weight of the style guide in the score — all five weights or none, summing to 100")] int? styleGuideWeight = null,
        [Description("Weight of documentation in the score")] int? documentationWeight = null,
        [Description("Weight of security in the score")] int? securityWeight = null,
        [Description("Weight of consistency in the score")] int? consistencyWeight = null,
        [Description("Weight of architecture health in the score")] int? architectureHealthWeight = null,
        [Description("Require publishers to acknowledge the impact analysis before publishing")] bool? publishRequiresImpactAcknowledgement = null,
        CancellationToken cancellationToken = default)
    {
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        // Runs after context resolution but before Send, so a rejected weight set never reaches
        // the command and nothing is updated.
        ValidateWeights(styleGuideWeight, documentationWeight, securityWeight,
            consistencyWeight, architectureHealthWeight);

        // The command takes publishRequiresImpactAcknowledgement before architectureHealthWeight,
        // which is the reverse of this method's parameter order. Keep the positions aligned with
        // the command when editing.
        await mediator.Send(new UpdateGovernanceConfigCommand(
            orgId, minQualityScore, alertOnBreakingChanges, staleDraftDays, minDocCoverage,
            styleGuideWeight, documentationWeight, securityWeight, consistencyWeight,
            publishRequiresImpactAcknowledgement, architectureHealthWeight), cancellationToken);

        // The reply carries no config. Callers use get_governance_config to see the values now
        // stored.
        return JsonSerializer.Serialize(new { status = "updated" }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// unresolvedOnly is a plain bool defaulting to true, so omitting it lists only open alerts.
    /// </summary>
    [McpServerTool(Name = "list_governance_alerts"), Description(
        "List the organization's governance alerts — quality drops, breaking-change spikes, "
        + "stale drafts, blocked publishes. Unresolved only by default; capped at the 100 "
        + "most recent. Requires organization context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListGovernanceAlerts(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Only alerts nobody has resolved yet (default true)")] bool unresolvedOnly = true,
        CancellationToken cancellationToken = default)
    {
        var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);

        var alerts = await mediator.Send(
            new GetGovernanceAlertsQuery(orgId, unresolvedOnly), cancellationToken);

        // count mirrors alerts.Count, like the other list tools.
        return JsonSerializer.Serialize(new { alerts, count = alerts.Count },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// userId goes into the command, unlike the read-only governance tools, which discard it.
    /// </summary>
    [McpServerTool(Name = "resolve_governance_alert"), Description(
        "Mark a governance alert as resolved. This cannot be undone, and it does not fix "
        + "what raised the alert. Alert IDs come from list_governance_alerts. Requires "
        + "organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ResolveGovernanceAlert(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the alert")] string alertId,
        CancellationToken cancellationToken = default)
    {
        var (_, userId, orgId) = ResolveOrg(server, sessionStore, currentUser);
        // The alert ID is parsed before the command is built, so non-GUID text throws without a
        // mediator call.
        var alertGuid = McpToolHelper.ParseGuid(alertId, nameof(alertId));

        await mediator.Send(new ResolveGovernanceAlertCommand(orgId, alertGuid, userId),
            cancellationToken);

        return JsonSerializer.Serialize(new { status = "resolved", alertId = alertGuid },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The scope chooses both the required context and the operation. 'org' sends a query; 'spec'
    /// sends CalculateGovernanceScoreCommand inside project context.
    /// </summary>
    [McpServerTool(Name = "get_governance_score"), Description(
        "Get the quality score. Scope 'org' (default) averages across the organization's "
        + "specs with the trend and a per-spec breakdown. Scope 'spec' needs specId and "
        + "recalculates that spec's score on the spot — that writes a new snapshot and may "
        + "raise alerts, so it is not a free read. Requires project context for scope "
        + "'spec'.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetGovernanceScore(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to score: 'org' (default) or 'spec'")] string scope = "org",
        [Description("Public ID (GUID) of the API specification — required for scope 'spec'")] string? specId = null,
        CancellationToken cancellationToken = default)
    {
        // Context is resolved inside each case, not up front. An unknown scope throws without
        // touching the session, and 'org' does not demand a project.
        switch (scope.ToLowerInvariant())
        {
            case "org":
            {
                // Only organization context is required, so this works without an active project.
                var (_, _, orgId) = ResolveOrg(server, sessionStore, currentUser);
                var score = await mediator.Send(new GetOrgGovernanceScoreQuery(orgId), cancellationToken);
                return JsonSerializer.Serialize(new { scope = "org", score }, McpToolHelper.JsonOptions);
            }

            case "spec":
            {
                var (session, userId, orgId) = ResolveProject(server, sessionStore, currentUser);
                // specId is checked by RequiredGuid while the command is built, with scope
                // standing in as the action name in its message. The project ID again comes from
                // the session after RequireProjectContext.
                var score = await mediator.Send(new CalculateGovernanceScoreCommand(
                    orgId, session.ProjectPublicId!.Value,
                    McpToolHelper.RequiredGuid(specId, nameof(specId), scope)),
                    cancellationToken);
                // Both scopes reply with the same shape, a scope label and a score, so clients can
                // branch on the scope field.
                return JsonSerializer.Serialize(new { scope = "spec", score }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException(
                    $"Invalid scope '{scope}'. Use 'org' or 'spec'.");
        }
    }

    // ═══ Resolution ═══

    private static (McpSessionContext Session, long UserId, long OrgId) ResolveProject(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        // The session must be fetched before its context can be checked. A session without a
        // project fails here, before any user or organization lookup.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // GetRequiredUserId is called even by tools that discard the user ID. For example, a
        // session whose OrganizationId is 42 yields 42 without asking the current user service; a
        // null one falls back to GetRequiredOrganizationId.
        return (session, currentUser.GetRequiredUserId(),
            session.OrganizationId ?? currentUser.GetRequiredOrganizationId());
    }

    /// <summary>
    /// Same as ResolveProject except that it calls RequireOrgContext, so project-free tools still
    /// fail fast when the session has no organization scope.
    /// </summary>
    private static (McpSessionContext Session, long UserId, long OrgId) ResolveOrg(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        return (session, currentUser.GetRequiredUserId(),
            session.OrganizationId ?? currentUser.GetRequiredOrganizationId());
    }

    // ═══ Parsing ═══

    private static void RequireOneAxis(string? severity, string? namingConvention)
    {
        // Only a null value counts as missing. An empty string passes here and is then rejected by
        // ParseSeverity or ParseNamingConvention as an invalid value.
        if (severity == null && namingConvention == null)
        {
            throw new McpContextException(
                "Pass severity, namingConvention or both — an override needs at least one axis.");
        }
    }

    /// <summary>
    /// Matches case-insensitively and returns the lower-case spelling, so 'WARNING' becomes
    /// 'warning'. null passes through as null, which lets callers tell an omitted severity from a
    /// bad one.
    /// </summary>
    private static string? ParseSeverity(string? value) => value?.ToLowerInvariant() switch
    {
        null => null,
        "off" => "off",
        "info" => "info",
        "warning" => "warning",
        "error" => "error",
        _ => throw new McpContextException(
            $"Invalid severity '{value}'. Use 'off', 'info', 'warning' or 'error'.")
    };

    /// <summary>
    /// Matches on the lower-cased input but returns the spelling shown in the tool descriptions:
    /// 'PASCALCASE' becomes 'PascalCase' and 'camelcase' becomes 'camelCase'. 'default' is returned
    /// as that literal string, not null, so dropping the override stays distinct from omitting the
    /// axis.
    /// </summary>
    private static string? ParseNamingConvention(string? value) => value?.ToLowerInvariant() switch
    {
        null => null,
        "kebab-case" => "kebab-case",
        "camelcase" => "camelCase",
        "pascalcase" => "PascalCase",
        "lowercase" => "lowercase",
        "default" => "default",
        _ => throw new McpContextException(
            $"Invalid namingConvention '{value}'. Use 'kebab-case', 'camelCase', 'PascalCase', 'lowercase', or 'default' to drop the override.")
    };

    /// <summary>
    /// Both properties are nullable so a missing key deserializes to null. ParseBulkRules then
    /// reports it per entry instead of failing inside the serializer.
    /// </summary>
    private sealed record BulkRuleJson(string? RuleId, string? Severity);

    /// <summary>
    /// Turns rulesJson into the command's update list, rejecting the whole input on the first bad
    /// entry so the bulk command gets either every rule or none.
    /// </summary>
    private static List<RuleSeverityUpdate> ParseBulkRules(string json)
    {
        List<BulkRuleJson>? parsed;
        try
        {
            // Malformed JSON, or a value of the wrong JSON type such as a number for severity,
            // raises JsonException, which is rewrapped so the tool client receives a readable
            // McpContextException.
            parsed = JsonSerializer.Deserialize<List<BulkRuleJson>>(json,
                McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"rulesJson is not valid JSON: {ex.Message}");
        }

        // The pattern rejects both the JSON literal null, which deserializes to a null list, and
        // an empty array [].
        if (parsed is not { Count: > 0 })
        {
            throw new McpContextException(
                "rulesJson must contain at least one rule.");
        }

        // ToList forces the Select, so every entry is validated here before the method returns. An
        // invalid severity throws from ParseSeverity itself; a missing ruleId or severity throws
        // from the ?? branches.
        return parsed.Select(r => new RuleSeverityUpdate(
                r.RuleId ?? throw new McpContextException("Each entry needs a ruleId."),
                ParseSeverity(r.Severity) ?? throw new McpContextException("Each entry needs a severity.")))
            .ToList();
    }

    /// <summary>
    /// Checks the five weights as a group. None passed is accepted, a partial set is rejected, and
    /// a full set must total exactly 100.
    /// </summary>
    private static void ValidateWeights(int? styleGuide, int? documentation, int? security,
        int? consistency, int? architecture)
    {
        var weights = new[] { styleGuide, documentation, security, consistency, architecture };
        // Counts how many weights were supplied. Five means all, zero means the caller left the
        // weights alone.
        var provided = weights.Count(w => w.HasValue);

        if (provided == 0)
        {
            // With no weights, the command gets five nulls and the other settings are updated
            // alone.
            return;
        }

        // For example, passing only styleGuideWeight=40 and securityWeight=60 gives provided = 2,
        // which throws even though those two add up to 100.
        if (provided < weights.Length)
        {
            throw new McpContextException(
                "Score weights are all-or-nothing: pass styleGuideWeight, documentationWeight, "
                + "securityWeight, consistencyWeight and architectureHealthWeight together, or "
                + "none of them. A partial set is silently ignored by the server.");
        }

        // The ! is sound because all five have values by now. Enumerable.Sum over int is checked,
        // so extreme values throw OverflowException rather than wrapping. Only the total is
        // tested; 150, -50, 0, 0, 0 passes.
        var total = weights.Sum(w => w!.Value);
        // For example, 20, 20, 20, 20, 20 totals 100 and passes, while 30, 20, 20, 20, 20 totals
        // 110 and throws with that total in the message.
        if (total != 100)
        {
            throw new McpContextException(
                $"Score weights must add up to 100, got {total}. The server would ignore them "
                + "silently otherwise.");
        }
    }

    // ═══ Output ═══

    private static string Rule(string status, CustomStyleGuideRuleDto rule) =>
        JsonSerializer.Serialize(new
        {
            status,
            id = rule.Id,
            ruleId = rule.RuleId,
            name = rule.Name,
            severity = rule.Severity,
        }, McpToolHelper.JsonOptions);
}
