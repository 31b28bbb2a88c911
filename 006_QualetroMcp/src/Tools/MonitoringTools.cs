/*
 * Exposes the monitoring module to MCP clients as a set of static tool methods. Each tool reads
 * the session, requires organization or project context, and turns loose string arguments
 * (actions, GUIDs, ISO timestamps, JSON arrays) into a MediatR command or query, then serializes a
 * small result object to JSON. Private helpers at the bottom normalize enums, ids, timestamps and
 * JSON payloads, and throw McpContextException with a corrective message on bad input. Every
 * update path first reads the current entity and lays the caller's non-null arguments over it,
 * because the update commands replace the whole record. No state is kept between calls; each call
 * draws on the session store, the current user and the mediator.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Monitoring.Application.Commands.AcknowledgeIncident;
using Qualetro.Modules.Monitoring.Application.Commands.AssignAlertPolicy;
using Qualetro.Modules.Monitoring.Application.Commands.BulkAcknowledgeIncidents;
using Qualetro.Modules.Monitoring.Application.Commands.BulkResolveIncidents;
using Qualetro.Modules.Monitoring.Application.Commands.BulkCreateMonitors;
using Qualetro.Modules.Monitoring.Application.Commands.CreateAlertPolicy;
using Qualetro.Modules.Monitoring.Application.Commands.CreateGroupMaintenanceWindow;
using Qualetro.Modules.Monitoring.Application.Commands.CreateMonitor;
using Qualetro.Modules.Monitoring.Application.Commands.CreateMonitorAlert;
using Qualetro.Modules.Monitoring.Application.Commands.CreateMonitorMaintenanceWindow;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteAlertPolicy;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteMaintenanceWindow;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteMonitor;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteMonitorAlert;
using Qualetro.Modules.Monitoring.Application.Commands.DisableDriftWatch;
using Qualetro.Modules.Monitoring.Application.Commands.EnableDriftWatch;
using Qualetro.Modules.Monitoring.Application.Commands.MigrateAlertsToPolicy;
using Qualetro.Modules.Monitoring.Application.Commands.ResolveIncident;
using Qualetro.Modules.Monitoring.Application.Commands.ToggleMonitor;
using Qualetro.Modules.Monitoring.Application.Commands.ToggleMonitorCustomAlerts;
using Qualetro.Modules.Monitoring.Application.Commands.TriggerMonitorCheck;
using Qualetro.Modules.Monitoring.Application.Commands.UnassignAlertPolicy;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateAlertPolicy;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitor;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitorAlert;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitoringSettings;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertHistory;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicies;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicy;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicyAssignments;
using Qualetro.Modules.Monitoring.Application.Queries.GetEffectivePolicy;
using Qualetro.Modules.Monitoring.Application.Queries.GetIncidents;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorById;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorChecks;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorListStats;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorMaintenanceWindows;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitoringSettings;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitoringSyncStatus;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitors;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorsGrouped;
using Qualetro.Modules.Monitoring.Application.Queries.GetProjectMaintenanceWindows;
using Qualetro.Modules.Monitoring.Application.Queries.GetSchemaDriftReport;
using Qualetro.Modules.Monitoring.Application.Queries.GetSpecEndpointsForMonitoring;
using Qualetro.Modules.Monitoring.Application.Queries.GetUptimeStats;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Lets the MCP server find the tool methods below; the class has no instance members, only static
/// tools and their helpers.
/// </summary>
[McpServerToolType]
public class MonitoringTools
{
    /// <summary>
    /// One shared text so tool descriptions and parser error messages show the same condition
    /// shapes; it must stay a const because attribute arguments built from it have to be
    /// compile-time constants.
    /// </summary>
    private const string AlertRuleShapes =
        "Alert types and the condition each one needs: 'downtime' → {\"consecutiveFailures\":n}; " +
        "'latencyThreshold' → {\"thresholdMs\":n,\"windowChecks\":n}; " +
        "'errorRate' → {\"thresholdPercent\":1-100,\"windowChecks\":n}; " +
        "'schemaDrift' → {\"minSeverity\":\"error\"|\"warning\"|\"info\"}.";

    /// <summary>
    /// Dispatches on the lowercased action to one of six command flows, all under the single
    /// 'monitoring:write' permission. Only 'create' and 'migrate_legacy_alerts' demand project
    /// context; 'update', 'delete', 'assign' and 'unassign' work on ids alone and need just
    /// organization context.
    /// </summary>
    [McpServerTool(Name = "manage_alert_policy")]
    [Description("Create, change, delete or attach an alert policy — a named set of rules that decides when monitors raise an incident. 'create' needs name and rules; 'update' needs policyId and REPLACES the policy, fields you omit keep their current value; 'delete' needs policyId; 'assign' attaches the policy to a scope and needs policyId, scope and the id for that scope; 'unassign' needs assignmentId from list_alert_policies with includeAssignments; 'migrate_legacy_alerts' converts the project's per-monitor alert rules into policies once. For rules on a single monitor use manage_monitor_alert. Requires project context.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> ManageAlertPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete', 'assign', 'unassign' or 'migrate_legacy_alerts'")]
        string action,
        [Description("Public ID (GUID) of the policy — required for 'update', 'delete' and 'assign'")]
        string? policyId = null,
        [Description("Policy name (e.g. 'Production — strict') — required for 'create'")]
        string? name = null,
        [Description("Optional description")]
        string? description = null,
        [Description("Whether the policy is active — used by 'update'")]
        bool? isEnabled = null,
        [Description(
            "Rules as a JSON array — required for 'create'. Each item needs alertType and condition, and may carry " +
            "cooldownMinutes (defaults to 30). condition may be an object or a JSON string. " +
            AlertRuleShapes + " " +
            "Example: [{\"alertType\":\"downtime\",\"condition\":{\"consecutiveFailures\":3}}]")]
        string? rules = null,
        [Description("What the policy attaches to — required for 'assign': 'environment', 'apiSpec' or 'monitor'")]
        string? scope = null,
        [Description("Public ID (GUID) of the environment — required for 'assign' with scope 'environment'")]
        string? environmentId = null,
        [Description("Public ID (GUID) of the API specification — required for 'assign' with scope 'apiSpec'")]
        string? apiSpecId = null,
        [Description("Public ID (GUID) of the monitor — required for 'assign' with scope 'monitor'")]
        string? monitorId = null,
        [Description("Public ID (GUID) of the assignment to remove — required for 'unassign'")]
        string? assignmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Every tool opens with this session lookup and context check, so a call without the
        // needed context stops here before any command is sent.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        // Resolved before the switch; most actions pass it as the acting user, but 'delete' and
        // 'unassign' do not use it.
        var userId = currentUser.GetRequiredUserId();
        // The organization in the session wins; the current user's organization is consulted only
        // when the session holds none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Invariant lowercasing makes 'Create' and 'CREATE' match 'create', while the error in the
        // default branch still quotes the action exactly as sent.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // A new policy belongs to the session's project, so project context is required
                // here and ProjectPublicId is asserted non-null right after.
                session.RequireProjectContext();

                // The rules text goes through ParseAlertRules, which rejects non-arrays, missing
                // alertType or condition, and an empty array, and fills cooldownMinutes with 30
                // when a rule leaves it out.
                var created = await mediator.Send(
                    new CreateAlertPolicyCommand(
                        orgId,
                        session.ProjectPublicId!.Value,
                        McpToolHelper.RequiredText(name, nameof(name), action),
                        description,
                        ParseAlertRules(McpToolHelper.RequiredText(rules, nameof(rules), action)),
                        userId),
                    cancellationToken);

                // Reports the rule count from the stored policy, not from the input, so the caller
                // sees what was actually saved.
                return Serialize(new { status = "created", policyId = created.Id, name = created.Name, ruleCount = created.Rules.Count });
            }

            case "update":
            {
                // UpdateAlertPolicyCommand replaces the whole policy, so fields the caller omits keep their current value.
                var policyGuid = McpToolHelper.RequiredGuid(policyId, nameof(policyId), action);
                // The current policy supplies every value the caller leaves null in the merge
                // below.
                var current = await mediator.Send(new GetAlertPolicyQuery(orgId, policyGuid), cancellationToken);

                // A null description keeps the old one, so a description cannot be cleared through
                // this tool. When rules are given they replace the whole set; when omitted, the
                // stored rules are copied back as create items, notification channels included, so
                // the replacing command keeps them. Example: only isEnabled=false → name,
                // description and rules are resent unchanged and just the flag flips.
                var updated = await mediator.Send(
                    new UpdateAlertPolicyCommand(
                        orgId,
                        policyGuid,
                        name ?? current.Name,
                        description ?? current.Description,
                        isEnabled ?? current.IsEnabled,
                        rules is not null
                            ? ParseAlertRules(rules)
                            : current.Rules
                                .Select(r => new CreateAlertPolicyRuleItem(r.AlertType, r.ConditionJson, r.CooldownMinutes, r.NotificationChannelsJson))
                                .ToList(),
                        userId),
                    cancellationToken);

                // Same response shape as 'create', with status 'updated'.
                return Serialize(new { status = "updated", policyId = updated.Id, name = updated.Name, ruleCount = updated.Rules.Count });
            }

            case "delete":
                // The id is parsed for the command, but the response echoes the raw policyId
                // string as the caller sent it.
                await mediator.Send(new DeleteAlertPolicyCommand(orgId, McpToolHelper.RequiredGuid(policyId, nameof(policyId), action)), cancellationToken);

                return Serialize(new { status = "deleted", id = policyId });

            case "assign":
            {
                // The scope is mapped to its exact spelling first, so an unknown scope fails
                // before the command is built.
                var scopeValue = ParseScope(McpToolHelper.RequiredText(scope, nameof(scope), action));

                // All three scope ids go through OptionalGuid and are sent together; blank ones
                // become null, and this method does not itself pair the chosen scope with its
                // matching id.
                var assignment = await mediator.Send(
                    new AssignAlertPolicyCommand(
                        orgId,
                        McpToolHelper.RequiredGuid(policyId, nameof(policyId), action),
                        scopeValue,
                        OptionalGuid(monitorId, nameof(monitorId)),
                        OptionalGuid(environmentId, nameof(environmentId)),
                        OptionalGuid(apiSpecId, nameof(apiSpecId)),
                        userId),
                    cancellationToken);

                // The scope in the response comes from the stored assignment, not from the
                // argument.
                return Serialize(new { status = "assigned", assignmentId = assignment.Id, policyId = assignment.PolicyId, scope = assignment.Scope });
            }

            case "unassign":
                // Removal needs only the assignment id; the policy id is not consulted.
                await mediator.Send(
                    new UnassignAlertPolicyCommand(orgId, McpToolHelper.RequiredGuid(assignmentId, nameof(assignmentId), action)),
                    cancellationToken);

                return Serialize(new { status = "unassigned", assignmentId });

            case "migrate_legacy_alerts":
            {
                // Migration runs over one project, the one in the session.
                session.RequireProjectContext();

                // One command converts the project's per-monitor rules; the three counts it
                // returns are reported as they come.
                var result = await mediator.Send(new MigrateAlertsToPolicyCommand(orgId, session.ProjectPublicId!.Value, userId), cancellationToken);

                return Serialize(new
                {
                    status = "migrated",
                    monitorsMigrated = result.MonitorsMigrated,
                    policiesCreated = result.PoliciesCreated,
                    rulesConverted = result.RulesConverted
                });
            }

            default:
                // Reached for any action outside the six names, after lowercasing.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete', 'assign', 'unassign' or 'migrate_legacy_alerts'.");
        }
    }

    /// <summary>
    /// Reads a project's policies and, on request, a second query for their scope assignments; read
    /// permission suffices.
    /// </summary>
    [McpServerTool(Name = "list_alert_policies")]
    [Description("List the alert policies of a project with their rules. Set includeAssignments to also get which environments, specs and monitors each policy is attached to — that is where the assignmentId for unassigning comes from. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> ListAlertPolicies(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project — defaults to the project in the session context")]
        string? projectId = null,
        [Description("Include the scope assignments of the policies")]
        bool includeAssignments = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The project comes from the projectId argument together with the session, so this tool
        // can read a project other than the session's.
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        var policies = await mediator.Send(new GetAlertPoliciesQuery(orgId, projectGuid), cancellationToken);

        // Stays null unless includeAssignments is set, so the assignments query is only sent when
        // asked for.
        IReadOnlyList<AlertPolicyAssignmentDto>? assignments = null;
        if (includeAssignments)
        {
            assignments = await mediator.Send(new GetAlertPolicyAssignmentsQuery(orgId, projectGuid), cancellationToken);
        }

        // The paged result is flattened into items and totalCount next to the optional
        // assignments.
        return Serialize(new
        {
            policies = policies.Items,
            totalCount = policies.TotalCount,
            assignments
        });
    }

    /// <summary>
    /// Returns one policy DTO unchanged; the same query also feeds the merge in manage_alert_policy
    /// 'update'.
    /// </summary>
    [McpServerTool(Name = "get_alert_policy")]
    [Description("Get one alert policy with its full rule set and how many scopes it is assigned to. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> GetAlertPolicy(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the policy, from list_alert_policies")]
        string policyId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // policyId is a required parameter, so it goes straight to ParseGuid instead of the
        // RequiredGuid path used for optional ids.
        var result = await mediator.Send(
            new GetAlertPolicyQuery(orgId, McpToolHelper.ParseGuid(policyId, nameof(policyId))),
            cancellationToken);

        return Serialize(result);
    }

    /// <summary>
    /// Manages rules owned by a single monitor. monitorId is required for every action and is
    /// parsed before the action is examined, so a malformed monitorId is reported ahead of an
    /// unknown action.
    /// </summary>
    [McpServerTool(Name = "manage_monitor_alert")]
    [Description(
        "Create, change or delete an alert rule that belongs to one monitor and overrides the inherited policy. " +
        "The monitor must have custom alerts switched on — see manage_monitor action 'toggle_custom_alerts'. " +
        "A monitor can hold at most one rule per alert type. " +
        "'create' needs monitorId, alertType and condition; 'update' needs monitorId and alertId, and keeps the fields you omit (the alert type itself cannot change); 'delete' needs both ids. Get alertId from get_monitor with includeAlertHistory. " +
        AlertRuleShapes + " " +
        "Requires project context."
    )]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> ManageMonitorAlert(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")]
        string action,
        [Description("Public ID (GUID) of the monitor the rule belongs to")]
        string monitorId,
        [Description("Public ID (GUID) of the alert rule — required for 'update' and 'delete'")]
        string? alertId = null,
        [Description("Alert type: 'downtime', 'latencyThreshold', 'errorRate' or 'schemaDrift' — required for 'create'")]
        string? alertType = null,
        [Description("The condition, as an object or a JSON string — required for 'create'. Shape depends on alertType, see the tool description")]
        string? condition = null,
        [Description("Minutes to wait before the rule can fire again, defaults to 30 on 'create'")]
        int? cooldownMinutes = null,
        [Description("Whether the rule is active — used by 'update'")]
        bool? isEnabled = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Parsed once here and shared by all three branches.
        var monitorGuid = McpToolHelper.ParseGuid(monitorId, nameof(monitorId));

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // The condition is normalized so it may arrive as an object or as a JSON string;
                // cooldown falls back to 30 minutes when not given.
                var created = await mediator.Send(
                    new CreateMonitorAlertCommand(
                        orgId,
                        monitorGuid,
                        McpToolHelper.RequiredText(alertType, nameof(alertType), action),
                        NormalizeCondition(McpToolHelper.RequiredText(condition, nameof(condition), action)),
                        cooldownMinutes ?? 30,
                        userId),
                    cancellationToken);

                return Serialize(new { status = "created", alertId = created.Id, alertType = created.AlertType });
            }

            case "update":
            {
                // The alertId is required for 'update' and parsed before any lookup.
                var alertGuid = McpToolHelper.RequiredGuid(alertId, nameof(alertId), action);
                // The current rule values are read from the monitor's alert history, first page of
                // up to 50 entries; only entries on that page are searched for the matching
                // AlertId.
                var history = await mediator.Send(new GetAlertHistoryQuery(orgId, monitorGuid, 0, 50), cancellationToken);
                // A rule not found among those entries stops the update with a message naming both
                // ids.
                var existing = history.Items.FirstOrDefault(entry => entry.AlertId == alertGuid)
                    ?? throw new McpContextException($"Alert {alertGuid} was not found on monitor {monitorGuid}.");

                // Merge: condition is normalized only when given, otherwise the stored
                // ConditionJson is resent as is; cooldown and enabled flag fall back the same way.
                // The alert type is not part of this command, so it cannot change.
                var updated = await mediator.Send(
                    new UpdateMonitorAlertCommand(
                        orgId,
                        monitorGuid,
                        alertGuid,
                        condition is null ? existing.ConditionJson : NormalizeCondition(condition),
                        cooldownMinutes ?? existing.CooldownMinutes,
                        isEnabled ?? existing.IsEnabled,
                        userId),
                    cancellationToken);

                // Reports the enabled flag from the updated rule so a toggle through 'update' can
                // be confirmed.
                return Serialize(new { status = "updated", alertId = updated.Id, alertType = updated.AlertType, isEnabled = updated.IsEnabled });
            }

            case "delete":
                // Deleting needs both ids; the response echoes alertId as the caller sent it.
                await mediator.Send(
                    new DeleteMonitorAlertCommand(orgId, monitorGuid, McpToolHelper.RequiredGuid(alertId, nameof(alertId), action)),
                    cancellationToken);

                return Serialize(new { status = "deleted", id = alertId });

            default:
                // Reached for any action other than create, update or delete.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Maps scope text case-insensitively to the exact spellings the commands take, e.g. 'APISPEC'
    /// → 'apiSpec'; used by policy assignment and maintenance-window creation.
    /// </summary>
    private static string ParseScope(string value) => value.ToLowerInvariant() switch
    {
        "environment" => "environment",
        "apispec" => "apiSpec",
        "monitor" => "monitor",
        _ => throw new McpContextException($"Invalid scope '{value}'. Use 'environment', 'apiSpec' or 'monitor'.")
    };

    /// <summary>
    /// Accepts a condition either as JSON text or as a JSON string that wraps JSON. If the root is
    /// a string, its unescaped content is returned and not parsed again; otherwise the raw text is
    /// kept. Example: '{"consecutiveFailures":3}' is returned unchanged, and
    /// '"{\"consecutiveFailures\":3}"' becomes '{"consecutiveFailures":3}'. Text that is not JSON
    /// at all, such as abc, fails the parse.
    /// </summary>
    private static string NormalizeCondition(string value)
    {
        try
        {
            // JsonDocument holds pooled buffers, so the using releases them whichever branch
            // returns.
            using var document = JsonDocument.Parse(value);
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString()!
                : document.RootElement.GetRawText();
        }
        catch (JsonException ex)
        {
            // The parser's own message is followed by the shape guide, so the caller sees both
            // what broke and what is expected.
            throw new McpContextException($"Invalid condition JSON: {ex.Message} {AlertRuleShapes}");
        }
    }

    // Rules for a new policy arrive as one JSON array. A rule needs its alert type and its condition,
    // everything else has a sane default.
    private static List<CreateAlertPolicyRuleItem> ParseAlertRules(string json)
    {
        // Declared outside the try so that only parse failures are caught there; the validation
        // errors below are thrown inside the using block and pass through with their own messages.
        JsonDocument document;

        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"Invalid rules JSON: {ex.Message} {AlertRuleShapes}");
        }

        // Disposes the document on every path out, including the validation throws.
        using (document)
        {
            // A single rule object is not accepted; the root has to be an array even for one rule.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new McpContextException("rules must be a JSON array of rule objects.");
            }

            var items = new List<CreateAlertPolicyRuleItem>();

            // Rules are validated and converted in array order; the first bad one stops the whole
            // parse, so nothing partial is returned.
            foreach (var rule in document.RootElement.EnumerateArray())
            {
                // Property lookup is case-sensitive, so 'AlertType' does not count as 'alertType'.
                if (!rule.TryGetProperty("alertType", out var alertType))
                {
                    throw new McpContextException($"Every rule needs an alertType. {AlertRuleShapes}");
                }

                if (!rule.TryGetProperty("condition", out var condition))
                {
                    throw new McpContextException($"Every rule needs a condition. {AlertRuleShapes}");
                }

                // alertType must be a JSON string; a JSON null yields null from GetString and is
                // rejected. condition is unwrapped when it is a string, as in NormalizeCondition;
                // cooldown defaults to 30 and notificationChannels is kept as raw JSON or null.
                // Example:
                // {"alertType":"errorRate","condition":{"thresholdPercent":5,"windowChecks":10}} →
                // condition text '{"thresholdPercent":5,"windowChecks":10}', cooldown 30, channels
                // null.
                items.Add(new CreateAlertPolicyRuleItem(
                    alertType.GetString() ?? throw new McpContextException("alertType must be a string."),
                    condition.ValueKind == JsonValueKind.String ? condition.GetString()! : condition.GetRawText(),
                    rule.TryGetProperty("cooldownMinutes", out var cooldown) ? cooldown.GetInt32() : 30,
                    rule.TryGetProperty("notificationChannels", out var channels) ? channels.GetRawText() : null));
            }

            // Checked after the loop, so '[]' reaches this message instead of producing a policy
            // with no rules.
            if (items.Count == 0)
            {
                throw new McpContextException("rules must contain at least one rule.");
            }

            return items;
        }
    }

    /// <summary>
    /// Six actions on single monitors. Only 'create' needs project context; the rest identify the
    /// monitor by id under organization context.
    /// </summary>
    [McpServerTool(Name = "manage_monitor")]
    [Description("Create, change or run a monitor — an HTTP check against one URL on a fixed interval. 'create' needs name and targetUrl; 'update' needs monitorId and REPLACES the monitor, fields you omit keep their current value, so you can change one alone; 'delete' needs monitorId; 'toggle' needs monitorId and isEnabled (this is the ONLY way to enable or disable — 'update' does not touch it); 'toggle_custom_alerts' switches a monitor between the inherited alert policy and its own rules; 'trigger_check' runs one check right now and returns its result. To create many monitors from a spec at once use generate_monitors_from_spec. Requires project context.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> ManageMonitor(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete', 'toggle', 'toggle_custom_alerts' or 'trigger_check'")]
        string action,
        [Description("Public ID (GUID) of the monitor — required for every action except 'create'")]
        string? monitorId = null,
        [Description("Monitor name (e.g. 'GET /customers — production') — required for 'create'")]
        string? name = null,
        [Description("Absolute URL the check calls (e.g. 'https://api.example.com/customers') — required for 'create'")]
        string? targetUrl = null,
        [Description("HTTP method to call, defaults to GET on 'create'")]
        string? httpMethod = null,
        [Description("Request headers as a JSON object string (e.g. '{\"Authorization\":\"Bearer x\"}')")]
        string? headers = null,
        [Description("Request body to send, for POST/PUT/PATCH checks")]
        string? requestBody = null,
        [Description("Seconds between checks, defaults to 300 on 'create'")]
        int? intervalSeconds = null,
        [Description("Request timeout in seconds, defaults to 30 on 'create'")]
        int? timeoutSeconds = null,
        [Description("HTTP status code that counts as healthy, defaults to 200 on 'create'")]
        int? expectedStatusCode = null,
        [Description("Check region, defaults to 'default'")]
        string? region = null,
        [Description("Response schema validation: 'off', 'warn' or 'strict'. Defaults to 'warn' on 'create'")]
        string? schemaValidationMode = null,
        [Description("Public ID (GUID) of the environment this monitor belongs to, from list_environments")]
        string? environmentId = null,
        [Description("Public ID (GUID) of the spec endpoint this monitor covers")]
        string? endpointId = null,
        [Description("Public ID (GUID) of the spec version to validate responses against")]
        string? specVersionId = null,
        [Description("Whether the monitor runs — required for 'toggle'")]
        bool? isEnabled = null,
        [Description("Whether the monitor uses its own alert rules instead of the inherited policy — required for 'toggle_custom_alerts'")]
        bool? useCustomAlerts = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // The new monitor is placed in the session's project.
                session.RequireProjectContext();

                // Defaults applied here: GET, 300-second interval, 30-second timeout, enabled,
                // expected status 200, region 'default', schema mode 'warn'. isEnabled is honoured
                // on create even though later changes to it go only through 'toggle'. headers and
                // requestBody are passed as given, without parsing.
                var created = await mediator.Send(
                    new CreateMonitorCommand(
                        orgId,
                        session.ProjectPublicId!.Value,
                        McpToolHelper.RequiredText(name, nameof(name), action),
                        McpToolHelper.RequiredText(targetUrl, nameof(targetUrl), action),
                        httpMethod ?? "GET",
                        headers,
                        requestBody,
                        intervalSeconds ?? 300,
                        timeoutSeconds ?? 30,
                        isEnabled ?? true,
                        OptionalGuid(environmentId, nameof(environmentId)),
                        OptionalGuid(endpointId, nameof(endpointId)),
                        OptionalGuid(specVersionId, nameof(specVersionId)),
                        expectedStatusCode ?? 200,
                        region ?? "default",
                        ParseSchemaValidationMode(schemaValidationMode ?? "warn"),
                        userId),
                    cancellationToken);

                // Create, update and toggle share MonitorResult so their responses have one shape.
                return MonitorResult("created", created);
            }

            case "update":
            {
                // UpdateMonitorCommand replaces the whole monitor, so fields the caller omits keep their current value.
                var monitorGuid = McpToolHelper.RequiredGuid(monitorId, nameof(monitorId), action);
                // The current monitor supplies every field the caller leaves null.
                var current = await mediator.Send(new GetMonitorByIdQuery(orgId, monitorGuid), cancellationToken);

                // isEnabled is not part of this command, so 'update' never changes whether the
                // monitor runs. Ids go through OptionalGuid before the fallback, so a blank id
                // also keeps the stored one: environmentId "" → null → current.EnvironmentId. Null
                // headers or body likewise keep the stored values rather than clearing them.
                var updated = await mediator.Send(
                    new UpdateMonitorCommand(
                        orgId,
                        monitorGuid,
                        name ?? current.Name,
                        targetUrl ?? current.TargetUrl,
                        httpMethod ?? current.HttpMethod,
                        headers ?? current.Headers,
                        requestBody ?? current.RequestBody,
                        intervalSeconds ?? current.IntervalSeconds,
                        timeoutSeconds ?? current.TimeoutSeconds,
                        OptionalGuid(environmentId, nameof(environmentId)) ?? current.EnvironmentId,
                        OptionalGuid(endpointId, nameof(endpointId)) ?? current.EndpointId,
                        OptionalGuid(specVersionId, nameof(specVersionId)) ?? current.SpecVersionId,
                        expectedStatusCode ?? current.ExpectedStatusCode,
                        region ?? current.Region,
                        schemaValidationMode is null ? current.SchemaValidationMode : ParseSchemaValidationMode(schemaValidationMode),
                        userId),
                    cancellationToken);

                return MonitorResult("updated", updated);
            }

            case "delete":
                // Deletion carries the acting user; the response echoes the raw monitorId.
                await mediator.Send(
                    new DeleteMonitorCommand(orgId, McpToolHelper.RequiredGuid(monitorId, nameof(monitorId), action), userId),
                    cancellationToken);

                return Serialize(new { status = "deleted", id = monitorId });

            case "toggle":
            {
                // isEnabled is required here; the throw expression inside the argument list stops
                // the call before the command is sent.
                var toggled = await mediator.Send(
                    new ToggleMonitorCommand(
                        orgId,
                        McpToolHelper.RequiredGuid(monitorId, nameof(monitorId), action),
                        isEnabled ?? throw new McpContextException("isEnabled is required for action 'toggle'."),
                        userId),
                    cancellationToken);

                return MonitorResult("toggled", toggled);
            }

            case "toggle_custom_alerts":
            {
                // Parsed once because the same id is both sent and echoed in the response.
                var monitorGuid = McpToolHelper.RequiredGuid(monitorId, nameof(monitorId), action);

                // The command's result is not used; the response is built from the requested
                // value.
                await mediator.Send(
                    new ToggleMonitorCustomAlertsCommand(
                        orgId,
                        monitorGuid,
                        useCustomAlerts ?? throw new McpContextException("useCustomAlerts is required for action 'toggle_custom_alerts'."),
                        userId),
                    cancellationToken);

                // useCustomAlerts cannot be null here, since the throw expression above runs first
                // when it is missing.
                return Serialize(new { status = "updated", monitorId = monitorGuid, useCustomAlerts = useCustomAlerts.Value });
            }

            case "trigger_check":
            {
                // Runs a single check now and returns the check DTO unchanged next to the
                // monitorId as sent.
                var check = await mediator.Send(
                    new TriggerMonitorCheckCommand(orgId, McpToolHelper.RequiredGuid(monitorId, nameof(monitorId), action)),
                    cancellationToken);

                return Serialize(new { status = "checked", monitorId, check });
            }

            default:
                // Reached for any action outside the six names, after lowercasing.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete', 'toggle', 'toggle_custom_alerts' or 'trigger_check'.");
        }
    }

    /// <summary>
    /// Two-step bulk creation from a spec: 'preview' lists candidate endpoints, 'create' builds
    /// monitors for a chosen subset. Unlike most tools, this one requires project context up front
    /// for both actions, and specId is parsed before the action is examined.
    /// </summary>
    [McpServerTool(Name = "generate_monitors_from_spec")]
    [Description("Create monitors for many spec endpoints at once — the two steps of the generate wizard. 'preview' lists the endpoints of a spec with the ones that already have a monitor marked, so you can pick; 'create' then creates monitors for the endpoints you selected. Both need specId; 'create' also needs environmentId and endpoints. Requires project context.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> GenerateMonitorsFromSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'preview' or 'create'")]
        string action,
        [Description("Public ID (GUID) of the API specification")]
        string specId,
        [Description("Public ID (GUID) of the spec version — defaults to the latest published version")]
        string? specVersionId = null,
        [Description("Public ID (GUID) of the environment the monitors check — required for 'create'")]
        string? environmentId = null,
        [Description(
            "Endpoints to create monitors for, as a JSON array. Each item needs endpointPublicId and may carry " +
            "nameOverride, expectedStatusCodeOverride, intervalSecondsOverride and pathParameterValues (an " +
            "object of parameter name to value, required for endpoints with path parameters). " +
            "Example: [{\"endpointPublicId\":\"...\",\"pathParameterValues\":{\"id\":\"42\"}}]. " +
            "Get the ids from action 'preview'. Required for 'create'")]
        string? endpoints = null,
        [Description("Seconds between checks for the created monitors, defaults to 300")]
        int? defaultIntervalSeconds = null,
        [Description("Request timeout in seconds for the created monitors, defaults to 30")]
        int? defaultTimeoutSeconds = null,
        [Description("Response schema validation for the created monitors: 'off', 'warn' or 'strict'. Defaults to 'warn'")]
        string? defaultSchemaMode = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Asserted non-null because RequireProjectContext has run above.
        var projectGuid = session.ProjectPublicId!.Value;
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        switch (action.ToLowerInvariant())
        {
            case "preview":
            {
                // A blank specVersionId becomes null and is sent as such for the query to resolve.
                var endpointsForMonitoring = await mediator.Send(
                    new GetSpecEndpointsForMonitoringQuery(orgId, projectGuid, specGuid, OptionalGuid(specVersionId, nameof(specVersionId))),
                    cancellationToken);

                return Serialize(new { status = "ok", endpoints = endpointsForMonitoring });
            }

            case "create":
            {
                // environmentId and endpoints are required only here; defaults are 300 seconds, 30
                // seconds and 'warn', applied to every monitor in the batch unless an endpoint
                // selection overrides them.
                var result = await mediator.Send(
                    new BulkCreateMonitorsCommand(
                        orgId,
                        projectGuid,
                        specGuid,
                        OptionalGuid(specVersionId, nameof(specVersionId)),
                        McpToolHelper.RequiredGuid(environmentId, nameof(environmentId), action),
                        ParseEndpointSelections(McpToolHelper.RequiredText(endpoints, nameof(endpoints), action)),
                        defaultIntervalSeconds ?? 300,
                        defaultTimeoutSeconds ?? 30,
                        ParseSchemaValidationMode(defaultSchemaMode ?? "warn"),
                        userId),
                    cancellationToken);

                // Reports counts and warnings, and trims each created monitor to id and name to
                // keep the reply short.
                return Serialize(new
                {
                    status = "created",
                    created = result.Created,
                    skipped = result.Skipped,
                    warnings = result.Warnings,
                    monitors = result.Monitors.Select(m => new { id = m.Id, name = m.Name })
                });
            }

            default:
                // Reached for any action other than 'preview' or 'create'.
                throw new McpContextException($"Invalid action '{action}'. Use 'preview' or 'create'.");
        }
    }

    /// <summary>
    /// Two listing modes over one project, with optional per-monitor stats attached to either mode.
    /// </summary>
    [McpServerTool(Name = "list_monitors")]
    [Description("List the monitors of a project with their current status. Set grouped to see them as an environment → spec tree the way the sidebar shows them (paging does not apply then). Set includeStats to add 24h uptime, p95 latency and the response-time sparkline per monitor. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> ListMonitors(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project — defaults to the project in the session context")]
        string? projectId = null,
        [Description("Only enabled (true) or only disabled (false) monitors — omit for all")]
        bool? isEnabled = null,
        [Description("Group as an environment → spec → monitor tree instead of a flat list")]
        bool grouped = false,
        [Description("Include 24h uptime, p95 latency and sparkline buckets per monitor")]
        bool includeStats = false,
        [Description("Number of monitors to skip, defaults to 0")]
        int skip = 0,
        [Description("Maximum number of monitors to return, defaults to 100")]
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // Stats come from their own query and are sent before the mode is chosen, so both the tree
        // and the flat list can carry them.
        var stats = includeStats ? await mediator.Send(new GetMonitorListStatsQuery(orgId, projectGuid), cancellationToken) : null;

        if (grouped)
        {
            // The grouped query takes only organization and project, so isEnabled, skip and take
            // have no effect in this mode.
            var tree = await mediator.Send(new GetMonitorsGroupedQuery(orgId, projectGuid), cancellationToken);

            return Serialize(new { groups = tree.Groups, totalMonitors = tree.TotalMonitors, stats = stats?.Items });
        }

        // Filter and paging are passed straight through; skip and take are not range-checked here.
        var list = await mediator.Send(new GetMonitorsQuery(orgId, projectGuid, isEnabled, skip, take), cancellationToken);

        return Serialize(new { monitors = list.Items, totalCount = list.TotalCount, stats = stats?.Items });
    }

    /// <summary>
    /// Builds the monitor detail view; each include flag adds one query, sent one after another,
    /// and leaves its field null when off.
    /// </summary>
    [McpServerTool(Name = "get_monitor")]
    [Description("Get one monitor with its recent checks. The include flags pull in what the monitor detail page shows next to it: uptime and latency percentiles over 24h to 90d, the alert policy that applies (inherited or its own), its maintenance windows, and the fire/resolve history of its alerts. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> GetMonitor(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the monitor, from list_monitors")]
        string monitorId,
        [Description("Include uptime percentages and response-time percentiles")]
        bool includeUptimeStats = false,
        [Description("Include the alert policy that applies to this monitor and where it comes from")]
        bool includeEffectivePolicy = false,
        [Description("Include the maintenance windows that cover this monitor")]
        bool includeMaintenanceWindows = false,
        [Description("Include the fire/resolve history of this monitor's alerts")]
        bool includeAlertHistory = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var monitorGuid = McpToolHelper.ParseGuid(monitorId, nameof(monitorId));

        // The monitor itself is always read, whatever flags are set.
        var monitor = await mediator.Send(new GetMonitorByIdQuery(orgId, monitorGuid), cancellationToken);
        var uptime = includeUptimeStats ? await mediator.Send(new GetUptimeStatsQuery(orgId, monitorGuid), cancellationToken) : null;
        var policy = includeEffectivePolicy ? await mediator.Send(new GetEffectivePolicyQuery(orgId, monitorGuid), cancellationToken) : null;
        var windows = includeMaintenanceWindows ? await mediator.Send(new GetMonitorMaintenanceWindowsQuery(orgId, monitorGuid), cancellationToken) : null;
        // Same first page of up to 50 history entries that manage_monitor_alert searches; only the
        // items are returned, without the paging totals.
        var alertHistory = includeAlertHistory ? await mediator.Send(new GetAlertHistoryQuery(orgId, monitorGuid, 0, 50), cancellationToken) : null;

        // windows is renamed maintenanceWindows in the reply; the other fields keep their variable
        // names.
        return Serialize(new { monitor, uptime, policy, maintenanceWindows = windows, alertHistory = alertHistory?.Items });
    }

    /// <summary>
    /// Paged check history for one monitor, with optional time bounds and an errors-only filter.
    /// </summary>
    [McpServerTool(Name = "list_monitor_checks")]
    [Description("List the individual checks a monitor ran, newest first — status code, response time and the timing breakdown (DNS, connect, TLS, first byte). Set onlyErrors to see just the failures. Use from and to to narrow the window. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> ListMonitorChecks(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the monitor, from list_monitors")]
        string monitorId,
        [Description("Only checks at or after this UTC timestamp (ISO 8601, e.g. '2026-07-31T00:00:00Z')")]
        string? from = null,
        [Description("Only checks at or before this UTC timestamp (ISO 8601)")]
        string? to = null,
        [Description("Only return checks that failed")]
        bool? onlyErrors = null,
        [Description("Number of checks to skip, defaults to 0")]
        int skip = 0,
        [Description("Maximum number of checks to return, defaults to 50")]
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Blank from or to become null and leave that side of the window open; onlyErrors null
        // means no filter.
        var checks = await mediator.Send(
            new GetMonitorChecksQuery(
                orgId,
                McpToolHelper.ParseGuid(monitorId, nameof(monitorId)),
                ParseTimestamp(from, nameof(from)),
                ParseTimestamp(to, nameof(to)),
                onlyErrors,
                skip,
                take),
            cancellationToken);

        // Flattens the paged result into items and totalCount.
        return Serialize(new { items = checks.Items, totalCount = checks.TotalCount });
    }

    /// <summary>
    /// Every reply goes through the shared helper options, so property naming matches the other
    /// tool classes that use them.
    /// </summary>
    private static string Serialize(object payload) => JsonSerializer.Serialize(payload, McpToolHelper.JsonOptions);

    /// <summary>
    /// Common reply for create, update and toggle: status plus id, name, enabled flag and current
    /// status of the monitor.
    /// </summary>
    private static string MonitorResult(string status, MonitorDto monitor) =>
        Serialize(new { status, monitorId = monitor.Id, name = monitor.Name, isEnabled = monitor.IsEnabled, currentStatus = monitor.CurrentStatus });

    /// <summary>
    /// Acknowledges or resolves one or many incidents; org context is enough because incidents are
    /// addressed by id alone.
    /// </summary>
    [McpServerTool(Name = "manage_incident")]
    [Description("Acknowledge or resolve incidents. Pass one incident id or several as a comma-separated list — several are handled as one bulk operation and the result reports how many succeeded and failed. 'acknowledge' marks an incident as seen and being worked on; 'resolve' closes it. The optional note is recorded on the incident timeline. Get the ids from list_incidents. Works across the organization, no project context needed.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> ManageIncident(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'acknowledge' or 'resolve'")]
        string action,
        [Description("Public ID (GUID) of the incident, or several separated by commas")]
        string incidentIds,
        [Description("Optional note recorded on the incident timeline")]
        string? note = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The comma-separated ids are parsed before the action is checked, so a bad id is reported
        // ahead of a bad action.
        var ids = McpToolHelper.ParseGuidList(incidentIds, nameof(incidentIds));
        var normalized = action.ToLowerInvariant();

        // Validates the action once here, so the branches below only need to tell 'acknowledge'
        // from 'resolve'.
        if (normalized is not ("acknowledge" or "resolve"))
        {
            throw new McpContextException($"Invalid action '{action}'. Use 'acknowledge' or 'resolve'.");
        }

        // Exactly one id takes the single-incident commands and returns that id; two or more take
        // the bulk commands, which report successes and failures instead.
        if (ids.Count == 1)
        {
            if (normalized == "acknowledge")
            {
                await mediator.Send(new AcknowledgeIncidentCommand(orgId, ids[0], userId, note), cancellationToken);
            }
            else
            {
                await mediator.Send(new ResolveIncidentCommand(orgId, ids[0], userId, note), cancellationToken);
            }

            // Appending "d" yields the past tense for both verbs: 'acknowledge' → 'acknowledged',
            // 'resolve' → 'resolved'.
            return Serialize(new { status = normalized + "d", id = ids[0] });
        }

        // Both bulk commands return the same result shape, so the ternary feeds one response.
        var result = normalized == "acknowledge"
            ? await mediator.Send(new BulkAcknowledgeIncidentsCommand(orgId, ids, userId, note), cancellationToken)
            : await mediator.Send(new BulkResolveIncidentsCommand(orgId, ids, userId, note), cancellationToken);

        return Serialize(new
        {
            status = normalized + "d",
            succeeded = result.Succeeded,
            failed = result.Failed,
            errors = result.Errors
        });
    }

    /// <summary>
    /// Organization-wide paged incident list with optional filters.
    /// </summary>
    [McpServerTool(Name = "list_incidents")]
    [Description("List incidents across the organization, newest first, with the monitor that raised each one and its event timeline. Filter by status, by monitor, by environment or spec, and by time window. Works across the organization, no project context needed.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> ListIncidents(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Only incidents in this state: 'open', 'acknowledged' or 'resolved'")]
        string? status = null,
        [Description("Public ID (GUID) of a monitor to filter by")]
        string? monitorId = null,
        [Description("Public ID (GUID) of an environment to filter by")]
        string? environmentId = null,
        [Description("Public ID (GUID) of an API specification to filter by")]
        string? apiSpecId = null,
        [Description("Only incidents started at or after this UTC timestamp (ISO 8601)")]
        string? from = null,
        [Description("Only incidents started at or before this UTC timestamp (ISO 8601)")]
        string? to = null,
        [Description("Number of incidents to skip, defaults to 0")]
        int skip = 0,
        [Description("Maximum number of incidents to return, defaults to 50")]
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Status is normalized only when given; environment and spec filters are the last
        // arguments, after paging, in the query's order.
        var incidents = await mediator.Send(
            new GetIncidentsQuery(
                orgId,
                OptionalGuid(monitorId, nameof(monitorId)),
                status is null ? null : ParseIncidentStatus(status),
                ParseTimestamp(from, nameof(from)),
                ParseTimestamp(to, nameof(to)),
                skip,
                take,
                OptionalGuid(environmentId, nameof(environmentId)),
                OptionalGuid(apiSpecId, nameof(apiSpecId))),
            cancellationToken);

        // Flattens the paged result into items and totalCount.
        return Serialize(new { items = incidents.Items, totalCount = incidents.TotalCount });
    }

    /// <summary>
    /// Maps status text case-insensitively to the capitalized names the query takes, e.g.
    /// 'ACKNOWLEDGED' → 'Acknowledged'.
    /// </summary>
    private static string ParseIncidentStatus(string value) => value.ToLowerInvariant() switch
    {
        "open" => "Open",
        "acknowledged" => "Acknowledged",
        "resolved" => "Resolved",
        _ => throw new McpContextException($"Invalid status '{value}'. Use 'open', 'acknowledged' or 'resolved'.")
    };

    // The two ways of planning downtime: 'create' covers whatever scope its id names and can repeat,
    // 'create_for_monitor' is the one-off on a single monitor. 'delete' works for both.
    [McpServerTool(Name = "manage_maintenance_window")]
    [Description("Plan or cancel a maintenance window — a period in which monitors keep running but do not raise incidents, and which is excluded from uptime. 'create' covers a whole scope and needs title, startsAt, endsAt, scope and the id for that scope; it can repeat on a cron schedule. 'create_for_monitor' is the short path for a one-off window on a single monitor and needs monitorId, title, startsAt and endsAt. 'delete' needs windowId from list_maintenance_windows. Requires project context.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> ManageMaintenanceWindow(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'create_for_monitor' or 'delete'")]
        string action,
        [Description("Public ID (GUID) of the window to cancel — required for 'delete'")]
        string? windowId = null,
        [Description("What the window is about (e.g. 'Database migration') — required for both create actions")]
        string? title = null,
        [Description("When the window starts, as a UTC timestamp (ISO 8601, e.g. '2026-08-01T22:00:00Z') — required for both create actions")]
        string? startsAt = null,
        [Description("When the window ends, as a UTC timestamp (ISO 8601) — required for both create actions")]
        string? endsAt = null,
        [Description("What the window covers — required for 'create': 'environment', 'apiSpec' or 'monitor'")]
        string? scope = null,
        [Description("Public ID (GUID) of the environment — required for 'create' with scope 'environment'")]
        string? environmentId = null,
        [Description("Public ID (GUID) of the API specification — required for 'create' with scope 'apiSpec'")]
        string? apiSpecId = null,
        [Description("Public ID (GUID) of the monitor — required for 'create_for_monitor', and for 'create' with scope 'monitor'")]
        string? monitorId = null,
        [Description("Whether the window repeats — 'create' only")]
        bool isRecurring = false,
        [Description("Cron expression for the repeat (e.g. '0 2 * * SUN') — required when isRecurring is true")]
        string? cronExpression = null,
        [Description("How many minutes each repeat lasts — used with isRecurring")]
        int? durationMinutes = null,
        CancellationToken cancellationToken = default)
    {
        // Project context is required only for 'create'; 'create_for_monitor' and 'delete' run on
        // ids alone.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                session.RequireProjectContext();

                // This command takes userId before the project id, unlike most commands in this
                // class. Recurrence fields go through unchecked here, and the order of startsAt
                // and endsAt is not checked by this method.
                var created = await mediator.Send(
                    new CreateGroupMaintenanceWindowCommand(
                        orgId,
                        userId,
                        session.ProjectPublicId!.Value,
                        McpToolHelper.RequiredText(title, nameof(title), action),
                        RequiredTimestamp(startsAt, nameof(startsAt), action),
                        RequiredTimestamp(endsAt, nameof(endsAt), action),
                        ParseScope(McpToolHelper.RequiredText(scope, nameof(scope), action)),
                        OptionalGuid(environmentId, nameof(environmentId)),
                        OptionalGuid(apiSpecId, nameof(apiSpecId)),
                        OptionalGuid(monitorId, nameof(monitorId)),
                        isRecurring,
                        cronExpression,
                        durationMinutes),
                    cancellationToken);

                // Both create branches reply in one shape, with the scope as the stored window
                // reports it.
                return MaintenanceWindowResult(created.Id, created.Scope, created.StartsAt, created.EndsAt);
            }

            case "create_for_monitor":
            {
                // The per-monitor path needs no project context and takes no scope or recurrence
                // arguments, so any values given for them are ignored.
                var created = await mediator.Send(
                    new CreateMonitorMaintenanceWindowCommand(
                        orgId,
                        userId,
                        McpToolHelper.RequiredGuid(monitorId, nameof(monitorId), action),
                        McpToolHelper.RequiredText(title, nameof(title), action),
                        RequiredTimestamp(startsAt, nameof(startsAt), action),
                        RequiredTimestamp(endsAt, nameof(endsAt), action)),
                    cancellationToken);

                return MaintenanceWindowResult(created.Id, created.Scope, created.StartsAt, created.EndsAt);
            }

            case "delete":
                // The acting user goes with the deletion; the response echoes windowId as sent.
                await mediator.Send(
                    new DeleteMaintenanceWindowCommand(orgId, userId, McpToolHelper.RequiredGuid(windowId, nameof(windowId), action)),
                    cancellationToken);

                return Serialize(new { status = "deleted", id = windowId });

            default:
                // Reached for any action outside the three names, after lowercasing.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'create_for_monitor' or 'delete'.");
        }
    }

    /// <summary>
    /// Lists a project's maintenance windows, optionally only those active now.
    /// </summary>
    [McpServerTool(Name = "list_maintenance_windows")]
    [Description("List the maintenance windows of a project across all scopes, with the window ids needed to cancel them. Set activeOnly to see just the ones in effect right now. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> ListMaintenanceWindows(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project — defaults to the project in the session context")]
        string? projectId = null,
        [Description("Only windows that are in effect right now")]
        bool activeOnly = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var windows = await mediator.Send(
            new GetProjectMaintenanceWindowsQuery(orgId, McpToolHelper.ResolveProjectId(session, projectId), activeOnly),
            cancellationToken);

        // The query returns a plain list with no paging, so totalCount is just its length.
        return Serialize(new { windows, totalCount = windows.Count });
    }

    /// <summary>
    /// Turns drift watching on or off for one spec in one environment; both ids are required and
    /// parsed before the action is examined.
    /// </summary>
    [McpServerTool(Name = "manage_drift_watch")]
    [Description("Turn schema drift watching on or off for one spec in one environment. 'enable' provisions or updates a schema-validating monitor for every endpoint of the spec's latest published version — it is idempotent, so running it again after a publish picks up new endpoints. 'disable' stops the validation but keeps the monitors running as plain uptime checks. Both need specId and environmentId. Read the findings with get_schema_drift_report. Requires project context.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> ManageDriftWatch(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'enable' or 'disable'")]
        string action,
        [Description("Public ID (GUID) of the API specification")]
        string specId,
        [Description("Public ID (GUID) of the environment to watch")]
        string environmentId,
        [Description("How strictly responses are validated — 'enable' only: 'warn' or 'strict'. Defaults to 'warn'")]
        string? schemaMode = null,
        [Description("How loudly drift is reported — 'enable' only: 'error' or 'warning'. Defaults to 'error'")]
        string? alertSharpness = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Asserted non-null because RequireProjectContext has run above.
        var projectGuid = session.ProjectPublicId!.Value;
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var environmentGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        switch (action.ToLowerInvariant())
        {
            case "enable":
            {
                // Schema mode accepts only 'warn' or 'strict', never 'off', and sharpness defaults
                // to 'error'; the result counts are reported as the command returns them.
                var result = await mediator.Send(
                    new EnableDriftWatchCommand(
                        orgId,
                        projectGuid,
                        specGuid,
                        environmentGuid,
                        ParseDriftSchemaMode(schemaMode ?? "warn"),
                        ParseAlertSharpness(alertSharpness ?? "error"),
                        userId),
                    cancellationToken);

                return Serialize(new
                {
                    status = "enabled",
                    created = result.Created,
                    updated = result.Updated,
                    skipped = result.Skipped,
                    totalEndpoints = result.TotalEndpoints,
                    sharpnessApplied = result.SharpnessApplied,
                    warnings = result.Warnings
                });
            }

            case "disable":
            {
                // Disabling takes no modes; the reply reports only how many monitors were changed.
                var result = await mediator.Send(new DisableDriftWatchCommand(orgId, projectGuid, specGuid, environmentGuid, userId), cancellationToken);

                return Serialize(new { status = "disabled", monitorsUpdated = result.MonitorsUpdated });
            }

            default:
                // Reached for any action other than 'enable' or 'disable'.
                throw new McpContextException($"Invalid action '{action}'. Use 'enable' or 'disable'.");
        }
    }

    /// <summary>
    /// Returns the drift report as the query builds it, bounded by optional timestamps and a take
    /// count; there is no skip argument.
    /// </summary>
    [McpServerTool(Name = "get_schema_drift_report")]
    [Description("Get what a monitor's schema validation found: per check whether it passed, and the drift items with their JSON path, severity, expected and actual value. Only returns something for monitors with schema validation on — see manage_drift_watch. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> GetSchemaDriftReport(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the monitor, from list_monitors")]
        string monitorId,
        [Description("Only checks at or after this UTC timestamp (ISO 8601)")]
        string? from = null,
        [Description("Only checks at or before this UTC timestamp (ISO 8601)")]
        string? to = null,
        [Description("Maximum number of checks to report on, defaults to 50")]
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Blank from or to leave that side of the window open.
        var report = await mediator.Send(
            new GetSchemaDriftReportQuery(
                orgId,
                McpToolHelper.ParseGuid(monitorId, nameof(monitorId)),
                ParseTimestamp(from, nameof(from)),
                ParseTimestamp(to, nameof(to)),
                take),
            cancellationToken);

        return Serialize(report);
    }

    /// <summary>
    /// Coverage comparison of a spec and its monitors in one environment; returned exactly as the
    /// query builds it.
    /// </summary>
    [McpServerTool(Name = "get_monitoring_sync_status")]
    [Description("Compare a spec against the monitors that exist for it in one environment: how much of it is covered, which endpoints have no monitor, which monitors point at endpoints that are gone, and how many are drift-watched. The starting point before generating monitors. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> GetMonitoringSyncStatus(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")]
        string specId,
        [Description("Public ID (GUID) of the environment")]
        string environmentId,
        [Description("Public ID (GUID) of the project — defaults to the project in the session context")]
        string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var status = await mediator.Send(
            new GetMonitoringSyncStatusQuery(
                orgId,
                McpToolHelper.ResolveProjectId(session, projectId),
                McpToolHelper.ParseGuid(specId, nameof(specId)),
                McpToolHelper.ParseGuid(environmentId, nameof(environmentId))),
            cancellationToken);

        return Serialize(status);
    }

    /// <summary>
    /// Reads a project's monitoring defaults; the project comes from the argument or the session.
    /// </summary>
    [McpServerTool(Name = "get_monitoring_settings")]
    [Description("Get the project's monitoring defaults: how long check history is kept, the default check interval, timeout, incident threshold and schema validation mode, and whether monitors are created automatically when a spec is published. Requires project context.")]
    [RequireMcpPermission("monitoring:read")]
    public static async Task<string> GetMonitoringSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project — defaults to the project in the session context")]
        string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var settings = await mediator.Send(
            new GetMonitoringSettingsQuery(orgId, McpToolHelper.ResolveProjectId(session, projectId)),
            cancellationToken);

        return Serialize(settings);
    }

    /// <summary>
    /// Unlike get_monitoring_settings, this takes no projectId and requires project context, so it
    /// only ever changes the session's project.
    /// </summary>
    [McpServerTool(Name = "update_monitoring_settings")]
    [Description("Change the project's monitoring defaults. Settings you do not pass keep their current value. These apply to monitors created afterwards; existing monitors keep their own values. Requires project context.")]
    [RequireMcpPermission("monitoring:write")]
    public static async Task<string> UpdateMonitoringSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Days of check history to keep")]
        int? retentionDays = null,
        [Description("Default seconds between checks for new monitors")]
        int? defaultCheckIntervalSeconds = null,
        [Description("Default request timeout in seconds for new monitors")]
        int? defaultTimeoutSeconds = null,
        [Description("How many consecutive failures open an incident")]
        int? defaultIncidentThreshold = null,
        [Description("Default response schema validation for new monitors: 'off', 'warn' or 'strict'")]
        string? defaultSchemaValidationMode = null,
        [Description("Whether publishing a spec creates monitors for its endpoints automatically")]
        bool? autoCreateMonitorsOnSpecPublish = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;

        // The current settings supply every value the caller leaves null, because the update
        // command takes all settings at once.
        var current = await mediator.Send(new GetMonitoringSettingsQuery(orgId, projectId), cancellationToken);

        // Example: only retentionDays=7 → the other five settings are resent as stored. The schema
        // mode is normalized only when given.
        var updated = await mediator.Send(
            new UpdateMonitoringSettingsCommand(
                orgId,
                projectId,
                retentionDays ?? current.RetentionDays,
                defaultCheckIntervalSeconds ?? current.DefaultCheckIntervalSeconds,
                defaultTimeoutSeconds ?? current.DefaultTimeoutSeconds,
                defaultIncidentThreshold ?? current.DefaultIncidentThreshold,
                defaultSchemaValidationMode is null ? current.DefaultSchemaValidationMode : ParseSchemaValidationMode(defaultSchemaValidationMode),
                autoCreateMonitorsOnSpecPublish ?? current.AutoCreateMonitorsOnSpecPublish,
                userId),
            cancellationToken);

        return Serialize(new { status = "updated", settings = updated });
    }

    /// <summary>
    /// Shared reply for both maintenance-window create actions.
    /// </summary>
    private static string MaintenanceWindowResult(Guid id, string scope, DateTime startsAt, DateTime endsAt) =>
        Serialize(new { status = "created", windowId = id, scope, startsAt, endsAt });

    /// <summary>
    /// Applies RequiredText, then parses the text as a timestamp, reusing the same parameter name
    /// in both error messages.
    /// </summary>
    private static DateTime RequiredTimestamp(string? value, string paramName, string action) =>
        ParseTimestamp(McpToolHelper.RequiredText(value, paramName, action), paramName)!.Value;

    /// <summary>
    /// Narrower than ParseSchemaValidationMode: 'off' is rejected, and the message points to the
    /// 'disable' action instead.
    /// </summary>
    private static string ParseDriftSchemaMode(string value) => value.ToLowerInvariant() switch
    {
        "warn" => "warn",
        "strict" => "strict",
        _ => throw new McpContextException($"Invalid schema mode '{value}'. Use 'warn' or 'strict'. To stop validating, use action 'disable'.")
    };

    /// <summary>
    /// Maps sharpness text case-insensitively to 'error' or 'warning'; anything else is rejected.
    /// </summary>
    private static string ParseAlertSharpness(string value) => value.ToLowerInvariant() switch
    {
        "error" => "error",
        "warning" => "warning",
        _ => throw new McpContextException($"Invalid alert sharpness '{value}'. Use 'error' or 'warning'.")
    };

    /// <summary>
    /// Null, empty and whitespace all become null; any other text goes to ParseGuid, so a malformed
    /// id is reported instead of being dropped.
    /// </summary>
    private static Guid? OptionalGuid(string? value, string paramName) =>
        string.IsNullOrWhiteSpace(value) ? null : McpToolHelper.ParseGuid(value, paramName);

    /// <summary>
    /// Null or blank means no bound. Otherwise the text is parsed and shifted to UTC when it
    /// carries a zone: '2026-08-01T22:00:00+02:00' → 20:00 UTC, while a 'Z' value keeps its time.
    /// </summary>
    private static DateTime? ParseTimestamp(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // A null format provider means the current culture's parsing rules apply to the text.
        if (!DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal, out var timestamp))
        {
            throw new McpContextException($"Invalid {paramName} format. Use an ISO 8601 UTC timestamp, e.g. '2026-07-31T00:00:00Z'.");
        }

        return timestamp;
    }

    /// <summary>
    /// The general schema-mode map, used by monitor create/update, bulk creation and settings;
    /// unlike the drift variant it allows 'off'.
    /// </summary>
    private static string ParseSchemaValidationMode(string value) => value.ToLowerInvariant() switch
    {
        "off" => "off",
        "warn" => "warn",
        "strict" => "strict",
        _ => throw new McpContextException($"Invalid schema validation mode '{value}'. Use 'off', 'warn' or 'strict'.")
    };

    /// <summary>
    /// Deserializes the endpoint selections with the shared helper options, so property matching
    /// follows those options.
    /// </summary>
    private static List<EndpointSelection> ParseEndpointSelections(string json)
    {
        List<EndpointSelection>? selections;

        try
        {
            // A JSON literal null deserializes to a null list, which is caught by the check below.
            selections = JsonSerializer.Deserialize<List<EndpointSelection>>(json, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            // The doubled braces are escapes in the interpolated string and print as single braces
            // in the example.
            throw new McpContextException($"Invalid endpoints JSON: {ex.Message} Expected an array of objects with endpointPublicId, e.g. [{{\"endpointPublicId\":\"...\"}}].");
        }

        // A null list and '[]' both fail with one message, so bulk creation never runs with
        // nothing selected.
        if (selections is null || selections.Count == 0)
        {
            throw new McpContextException("endpoints must contain at least one endpoint.");
        }

        return selections;
    }
}
