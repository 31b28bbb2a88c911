/*
 * Builds the triage_incidents prompt for the session's organization. It loads open and
 * acknowledged incidents with two MediatR queries, optionally narrowed to one monitor, merges them
 * newest first, and embeds the result as JSON in a single user message. The message sets a
 * diagnose, rule-out, act order and explains how single and comma-separated ids to manage_incident
 * differ. Only an organization context is needed; no project or user ID is read.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Monitoring.Application.Queries.GetIncidents;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class MonitoringPrompts
{
    [McpServerPrompt(Name = "triage_incidents"), Description("Work through the monitoring incidents that are still open or acknowledged. Loads them, then guides through diagnosis, acknowledgement and resolution.")]
    public static async Task<IEnumerable<ChatMessage>> TriageIncidents(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Only triage incidents of this monitor (public ID / GUID). Omit for all monitors.")] string? monitorId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Incidents are queried per organization, so the organization check is enough here, unlike
        // the project-scoped prompts.
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // A null monitorId leaves the filter null so every monitor is included; a given value must
        // parse as a Guid.
        var monitorGuid = monitorId is null ? null : (Guid?)McpToolHelper.ParseGuid(monitorId, "monitorId");

        // Each status is its own query with Take 100, so at most 100 incidents per status and 200
        // in all reach the prompt.
        var open = await mediator.Send(new GetIncidentsQuery(orgId, MonitorPublicId: monitorGuid, Status: "Open", Take: 100), cancellationToken);
        var acknowledged = await mediator.Send(new GetIncidentsQuery(orgId, MonitorPublicId: monitorGuid, Status: "Acknowledged", Take: 100), cancellationToken);

        // The two lists are concatenated and re-sorted by StartedAt descending, so open and
        // acknowledged incidents interleave by age rather than being grouped by status.
        var incidentsJson = JsonSerializer.Serialize(
            open.Items.Concat(acknowledged.Items).OrderByDescending(i => i.StartedAt).Select(i => new
            {
                i.Id,
                i.MonitorId,
                i.MonitorName,
                i.Status,
                i.StartedAt,
                i.AcknowledgedAt,
                i.Cause,
                i.ChecksAffected,
                i.EnvironmentName,
                i.ApiSpecName,
                i.EffectivePolicyName
            }),
            McpToolHelper.JsonOptions);

        // The total adds the loaded item counts, so it counts what the prompt shows rather than a
        // server-side total.
        var total = open.Items.Count + acknowledged.Items.Count;

        return
        [
            new ChatMessage(ChatRole.User, $"Triage the monitoring incidents below. {total} are unresolved\n({open.Items.Count} open, {acknowledged.Items.Count} acknowledged).\n\nIncidents:\n{incidentsJson}\n\nFor each incident, in this order:\n\n1. **Understand the failure**:\n   - `list_monitor_checks` for the monitor — the recent checks show the status codes,\n     error messages and response times behind `cause`\n   - `get_monitor` for the target URL, expected status code and timeout\n\n2. **Rule out the boring explanations before diagnosing an outage**:\n   - `list_maintenance_windows` — a check failing inside a maintenance window is\n     expected, not an incident to chase\n   - `get_schema_drift_report` — a monitor can fail on schema validation while the\n     endpoint is perfectly up; that is a contract change, not an outage\n   - Check `isEndpointOrphaned` on the monitor: it points at an endpoint that no\n     longer exists, so the monitor itself is the thing that needs fixing\n\n3. **Act**:\n   - `manage_incident(action: 'acknowledge')` once you know what is happening and\n     someone is on it\n   - `manage_incident(action: 'resolve')` once the checks recover\n\nHow `manage_incident` routes matters here: pass **one** incident id and it goes\nthrough the single-incident command, which enforces the project's team ACL. Pass\n**several** comma-separated ids and it uses the bulk command instead. Prefer one at\na time while diagnosing; use the bulk form only to clear a batch you already\nunderstand — typically a group of incidents from one maintenance window.\n\nFinish with a short summary: what was actually broken, what was noise, and anything\nthat needs a change to the monitor rather than to the API.")
        ];
    }
}
