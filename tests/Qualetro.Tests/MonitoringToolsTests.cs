using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of MonitoringTools, through the one shared server. The Free plan allows no monitor
/// through manage_monitor 'create', so monitors come from generate_monitors_from_spec on an imported
/// spec version whose environment's base URL is a listener on 127.0.0.1; the SSRF guard refuses
/// loopback, so every check fails without reaching it.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class MonitoringToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Two paths, so the preview lists more than one endpoint; only /ping is ever monitored.
    /// </summary>
    private const string Spec = """
        openapi: 3.0.3
        info: { title: Watched, version: 1.0.0 }
        paths:
          /ping:
            get:
              responses: { '200': { description: ok, content: { application/json: { schema: { type: object, properties: { ok: { type: boolean } } } } } } }
          /items/{id}:
            get:
              parameters: [ { name: id, in: path, required: true, schema: { type: string } } ]
              responses: { '200': { description: ok } }
        """;

    /// <summary>
    /// The default rules: a single downtime rule.
    /// </summary>
    private const string Downtime = """[{"alertType":"downtime","condition":{"consecutiveFailures":3}}]""";

    [Fact]
    public async Task Manage_alert_policy_creates_updates_keeping_rules_and_deletes()
    {
        var policyId = await NewPolicy();
        var updated = await Ok("manage_alert_policy", new() { ["action"] = "update", ["policyId"] = policyId, ["name"] = "Renamed" });
        // An update giving only a name keeps the existing rule.
        Assert.Equal(1, updated.GetProperty("ruleCount").GetInt32());
        Assert.Contains("at least one", await Error("manage_alert_policy", new() { ["action"] = "create", ["name"] = "Empty", ["rules"] = "[]" }));
        // A 500 percent error-rate threshold is refused.
        await Error("manage_alert_policy", new() { ["action"] = "create", ["name"] = "Bad", ["rules"] = """[{"alertType":"errorRate","condition":{"thresholdPercent":500,"windowChecks":5}}]""" });
        await Ok("manage_alert_policy", new() { ["action"] = "delete", ["policyId"] = policyId });
        await Error("get_alert_policy", new() { ["policyId"] = policyId });
    }

    [Fact]
    public async Task List_alert_policies_shows_an_assignment_until_it_is_unassigned()
    {
        // The listener is disposed at the end; here only its base URL is needed.
        using var target = new Target();
        var environmentId = await NewEnvironment(target);
        var policyId = await NewPolicy();
        var assignmentId = (await Ok("manage_alert_policy", new() { ["action"] = "assign", ["policyId"] = policyId, ["scope"] = "environment", ["environmentId"] = environmentId }))
            .GetProperty("assignmentId").GetString()!;
        var list = await Ok("list_alert_policies", new() { ["includeAssignments"] = true });
        Assert.Contains(list.GetProperty("policies").EnumerateArray(), p => p.GetProperty("id").GetString() == policyId);
        Assert.Contains(list.GetProperty("assignments").EnumerateArray(), a => a.GetProperty("id").GetString() == assignmentId);
        await Ok("manage_alert_policy", new() { ["action"] = "unassign", ["assignmentId"] = assignmentId });
        list = await Ok("list_alert_policies", new() { ["includeAssignments"] = true });
        Assert.DoesNotContain(list.GetProperty("assignments").EnumerateArray(), a => a.GetProperty("id").GetString() == assignmentId);
        // Cleanup uses server.Call, so a failing delete cannot hide the test's own result.
        await server.Call("delete_environment", new() { ["environmentId"] = environmentId });
    }

    [Fact]
    public async Task Get_alert_policy_reads_its_rules()
    {
        // The second condition is a JSON-encoded string, not an object; both forms are accepted.
        var policyId = await NewPolicy("""[{"alertType":"downtime","condition":{"consecutiveFailures":3}},{"alertType":"latencyThreshold","condition":"{\"thresholdMs\":800,\"windowChecks\":5}","cooldownMinutes":10}]""");
        var rules = (await Ok("get_alert_policy", new() { ["policyId"] = policyId })).GetProperty("rules").EnumerateArray().ToList();
        Assert.Equal(2, rules.Count);
        Assert.Equal(10, rules.Single(r => r.GetProperty("alertType").GetString()!.StartsWith("latency", StringComparison.OrdinalIgnoreCase)).GetProperty("cooldownMinutes").GetInt32());
    }

    [Fact]
    public async Task Manage_monitor_alert_needs_custom_alerts_and_one_rule_a_type() => await WithMonitor(async m =>
    {
        var create = new Dictionary<string, object?> { ["action"] = "create", ["monitorId"] = m.MonitorId, ["alertType"] = "latencyThreshold", ["condition"] = """{"thresholdMs":500,"windowChecks":5}""" };
        // Refused while the monitor does not use custom alerts; the same arguments succeed once
        // they are on.
        await Error("manage_monitor_alert", create);
        await Ok("manage_monitor", new() { ["action"] = "toggle_custom_alerts", ["monitorId"] = m.MonitorId, ["useCustomAlerts"] = true });
        var alertId = (await Ok("manage_monitor_alert", create)).GetProperty("alertId").GetString()!;
        // A second rule of the same alert type on one monitor is refused.
        await Error("manage_monitor_alert", create);
        // Migration turns the monitor's own alerts into a policy assigned to it; Single means
        // exactly one assignment for this monitor.
        await Ok("manage_alert_policy", new() { ["action"] = "migrate_legacy_alerts" });
        var policyId = (await Ok("list_alert_policies", new() { ["includeAssignments"] = true })).GetProperty("assignments").EnumerateArray()
            .Single(a => a.GetProperty("monitorId").GetString() == m.MonitorId).GetProperty("policyId").GetString();
        Assert.Contains((await Ok("get_alert_policy", new() { ["policyId"] = policyId })).GetProperty("rules").EnumerateArray(), r => r.GetProperty("alertType").GetString() == "latencyThreshold");
        await Ok("manage_alert_policy", new() { ["action"] = "delete", ["policyId"] = policyId });
        // Deleting the migrated policy leaves the monitor's own alert in place, so it can still be
        // updated.
        var updated = await Ok("manage_monitor_alert", new() { ["action"] = "update", ["monitorId"] = m.MonitorId, ["alertId"] = alertId, ["isEnabled"] = false });
        Assert.False(updated.GetProperty("isEnabled").GetBoolean());
        var history = (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId, ["includeAlertHistory"] = true })).GetProperty("alertHistory");
        // The condition is kept as a JSON string; windowChecks 5 is the value given at create.
        Assert.Equal(5, JsonDocument.Parse(history[0].GetProperty("conditionJson").GetString()!).RootElement.GetProperty("windowChecks").GetInt32());
        await Ok("manage_monitor_alert", new() { ["action"] = "delete", ["monitorId"] = m.MonitorId, ["alertId"] = alertId });
    });

    [Fact]
    public async Task Manage_monitor_create_is_refused_on_the_free_plan_and_the_rest_works_on_a_generated_monitor() => await WithMonitor(async m =>
    {
        // Even a valid target URL is refused on the Free plan.
        await Error("manage_monitor", new() { ["action"] = "create", ["name"] = "Direct", ["targetUrl"] = m.Target.BaseUrl + "/ping" });
        var updated = await Ok("manage_monitor", new() { ["action"] = "update", ["monitorId"] = m.MonitorId, ["name"] = "Renamed", ["intervalSeconds"] = 600 });
        Assert.Equal("Renamed", updated.GetProperty("name").GetString());
        var monitor = (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId })).GetProperty("monitor");
        Assert.Equal(600, monitor.GetProperty("intervalSeconds").GetInt32());
        Assert.Equal(m.Target.BaseUrl + "/ping", monitor.GetProperty("targetUrl").GetString());
        Assert.False((await Ok("manage_monitor", new() { ["action"] = "toggle", ["monitorId"] = m.MonitorId, ["isEnabled"] = false })).GetProperty("isEnabled").GetBoolean());
        // A disabled monitor refuses a manual check.
        Assert.Contains("disabled", await Error("manage_monitor", new() { ["action"] = "trigger_check", ["monitorId"] = m.MonitorId }));
        await Ok("manage_monitor", new() { ["action"] = "toggle", ["monitorId"] = m.MonitorId, ["isEnabled"] = true });
        var check = (await Ok("manage_monitor", new() { ["action"] = "trigger_check", ["monitorId"] = m.MonitorId })).GetProperty("check");
        Assert.False(check.GetProperty("isSuccess").GetBoolean());
        // The check failed without any connection: the SSRF guard refused loopback before
        // connecting.
        Assert.False(m.Target.Reached);
        // A transport failure on a spec monitor marks it waiting for deployment, not down.
        Assert.Equal("waitingForDeployment", (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId })).GetProperty("monitor").GetProperty("currentStatus").GetString(), ignoreCase: true);
        await Ok("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = m.MonitorId });
        await Error("get_monitor", new() { ["monitorId"] = m.MonitorId });
    });

    [Fact]
    public async Task Generate_monitors_from_spec_marks_monitored_endpoints_and_skips_them_again() => await WithMonitor(async m =>
    {
        var preview = (await Ok("generate_monitors_from_spec", new() { ["action"] = "preview", ["specId"] = m.SpecId, ["specVersionId"] = m.VersionId })).GetProperty("endpoints");
        var ping = preview.EnumerateArray().Single(e => e.GetProperty("path").GetString() == "/ping");
        // The preview marks /ping with the monitor already made for it.
        Assert.Equal(m.MonitorId, ping.GetProperty("existingMonitorId").GetString());
        // Creating again for the same endpoint creates nothing and counts it as skipped.
        var again = await Ok("generate_monitors_from_spec", new() { ["action"] = "create", ["specId"] = m.SpecId, ["specVersionId"] = m.VersionId, ["environmentId"] = m.EnvironmentId, ["endpoints"] = $$"""[{"endpointPublicId":"{{m.PingEndpointId}}"}]""" });
        Assert.Equal(0, again.GetProperty("created").GetInt32());
        Assert.Equal(1, again.GetProperty("skipped").GetInt32());
    });

    [Fact]
    public async Task List_monitors_lists_flat_with_stats_and_grouped() => await WithMonitor(async m =>
    {
        var list = await Ok("list_monitors", new() { ["includeStats"] = true });
        Assert.Contains(list.GetProperty("monitors").EnumerateArray(), i => i.GetProperty("id").GetString() == m.MonitorId);
        // The monitor is enabled, so the isEnabled=false filter leaves it out.
        Assert.DoesNotContain((await Ok("list_monitors", new() { ["isEnabled"] = false })).GetProperty("monitors").EnumerateArray(), i => i.GetProperty("id").GetString() == m.MonitorId);
        Assert.True((await Ok("list_monitors", new() { ["grouped"] = true })).GetProperty("totalMonitors").GetInt32() >= 1);
    });

    [Fact]
    public async Task Get_monitor_reads_it_with_its_includes() => await WithMonitor(async m =>
    {
        var got = await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId, ["includeUptimeStats"] = true, ["includeEffectivePolicy"] = true, ["includeMaintenanceWindows"] = true, ["includeAlertHistory"] = true });
        Assert.Equal(m.EnvironmentId, got.GetProperty("monitor").GetProperty("environmentId").GetString());
        Assert.NotEqual(JsonValueKind.Null, got.GetProperty("uptime").ValueKind);
        Assert.Equal(0, got.GetProperty("maintenanceWindows").GetArrayLength());
    });

    [Fact]
    public async Task List_monitor_checks_lists_the_triggered_failures() => await WithMonitor(async m =>
    {
        // Each triggered check fails and is stored, so onlyErrors counts both.
        await Trigger(m, 2);
        var checks = await Ok("list_monitor_checks", new() { ["monitorId"] = m.MonitorId, ["onlyErrors"] = true });
        Assert.Equal(2, checks.GetProperty("totalCount").GetInt32());
        // A 'from' an hour ahead leaves no check.
        Assert.Equal(0, (await Ok("list_monitor_checks", new() { ["monitorId"] = m.MonitorId, ["from"] = DateTime.UtcNow.AddHours(1).ToString("O") })).GetProperty("totalCount").GetInt32());
    });

    // No incident can open here: a spec monitor whose check fails in transport (the SSRF guard
    // refuses loopback) is waiting for deployment, and manage_monitor 'create' (a monitor without
    // endpoint) is refused on the Free plan. So the incident tools are seen with none open.
    [Fact]
    public async Task Manage_incident_reports_unknown_incidents_one_or_in_bulk()
    {
        var id = Guid.NewGuid().ToString();
        // A single unknown id is an error.
        await Error("manage_incident", new() { ["action"] = "acknowledge", ["incidentIds"] = id });
        // With several comma-separated ids, each failure is reported in the counts instead of as
        // an error.
        var bulk = await Ok("manage_incident", new() { ["action"] = "resolve", ["incidentIds"] = id + "," + Guid.NewGuid() });
        Assert.Equal(0, bulk.GetProperty("succeeded").GetInt32());
        Assert.Equal(2, bulk.GetProperty("failed").GetInt32());
        Assert.Contains("action", await Error("manage_incident", new() { ["action"] = "close", ["incidentIds"] = id }));
    }

    [Fact]
    public async Task List_incidents_opens_none_while_a_spec_monitor_waits_for_deployment() => await WithMonitor(async m =>
    {
        // Three failures, enough elsewhere to open an incident, still open none here.
        await Trigger(m, 3);
        Assert.Equal(0, (await Ok("list_incidents", new() { ["monitorId"] = m.MonitorId })).GetProperty("totalCount").GetInt32());
        Assert.Contains("status", await Error("list_incidents", new() { ["status"] = "closed" }));
    });

    [Fact]
    public async Task Manage_maintenance_window_creates_for_a_monitor_refuses_a_bad_cron_and_deletes() => await WithMonitor(async m =>
    {
        // Started five minutes ago and ending in an hour, so active now.
        var window = await Ok("manage_maintenance_window", new() { ["action"] = "create_for_monitor", ["monitorId"] = m.MonitorId, ["title"] = "Migration", ["startsAt"] = DateTime.UtcNow.AddMinutes(-5).ToString("O"), ["endsAt"] = DateTime.UtcNow.AddHours(1).ToString("O") });
        var windowId = window.GetProperty("windowId").GetString();
        var windows = (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId, ["includeMaintenanceWindows"] = true })).GetProperty("maintenanceWindows");
        Assert.True(Assert.Single(windows.EnumerateArray()).GetProperty("isActive").GetBoolean());
        // An unparsable cron on a recurring window is refused.
        await Error("manage_maintenance_window", new() { ["action"] = "create", ["title"] = "Weekly", ["startsAt"] = "2030-01-01T00:00:00Z", ["endsAt"] = "2030-01-01T01:00:00Z", ["scope"] = "environment", ["environmentId"] = m.EnvironmentId, ["isRecurring"] = true, ["cronExpression"] = "not a cron", ["durationMinutes"] = 30 });
        await Ok("manage_maintenance_window", new() { ["action"] = "delete", ["windowId"] = windowId });
        Assert.Equal(0, (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId, ["includeMaintenanceWindows"] = true })).GetProperty("maintenanceWindows").GetArrayLength());
    });

    [Fact]
    public async Task List_maintenance_windows_lists_a_scope_window_and_filters_active_ones() => await WithMonitor(async m =>
    {
        // Fixed times in 2030, so this window is not active now.
        var later = new Dictionary<string, object?> { ["action"] = "create", ["title"] = "Later", ["startsAt"] = "2030-01-01T00:00:00Z", ["endsAt"] = "2030-01-01T01:00:00Z", ["scope"] = "environment", ["environmentId"] = m.EnvironmentId };
        var windowId = (await Ok("manage_maintenance_window", later)).GetProperty("windowId").GetString();
        // A yearly window out of its occurrence, whose stored StartsAt/EndsAt are placeholders around now.
        var yearlyId = (await Ok("manage_maintenance_window", new(later) { ["isRecurring"] = true, ["cronExpression"] = "0 3 1 1 *", ["durationMinutes"] = 60 })).GetProperty("windowId").GetString();
        var all = await Ok("list_maintenance_windows");
        Assert.Contains(all.GetProperty("windows").EnumerateArray(), w => w.GetProperty("id").GetString() == windowId && w.GetProperty("environmentId").GetString() == m.EnvironmentId);
        // Neither the future window nor the yearly one outside its occurrence counts as active.
        Assert.DoesNotContain((await Ok("list_maintenance_windows", new() { ["activeOnly"] = true })).GetProperty("windows").EnumerateArray(), w => w.GetProperty("id").GetString() is var id && (id == windowId || id == yearlyId));
        await Ok("manage_maintenance_window", new() { ["action"] = "delete", ["windowId"] = windowId });
        await Ok("manage_maintenance_window", new() { ["action"] = "delete", ["windowId"] = yearlyId });
    });

    [Fact]
    public async Task Manage_drift_watch_refuses_an_unpublished_spec_and_disable_turns_validation_off() => await WithMonitor(async m =>
    {
        var args = new Dictionary<string, object?> { ["action"] = "enable", ["specId"] = m.SpecId, ["environmentId"] = m.EnvironmentId };
        // A freshly imported spec has no published version, so enabling is refused and the monitor
        // keeps "warn".
        Assert.Contains("no published version", await Error("manage_drift_watch", args));
        Assert.Equal("warn", (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId })).GetProperty("monitor").GetProperty("schemaValidationMode").GetString(), ignoreCase: true);
        args["action"] = "disable";
        // Disable still applies to this environment's monitors of the spec: one here.
        Assert.Equal(1, (await Ok("manage_drift_watch", args)).GetProperty("monitorsUpdated").GetInt32());
        Assert.Equal("off", (await Ok("get_monitor", new() { ["monitorId"] = m.MonitorId })).GetProperty("monitor").GetProperty("schemaValidationMode").GetString(), ignoreCase: true);
    });

    [Fact]
    public async Task Get_schema_drift_report_counts_no_validation_for_failed_checks() => await WithMonitor(async m =>
    {
        await Trigger(m, 1);
        var report = await Ok("get_schema_drift_report", new() { ["monitorId"] = m.MonitorId });
        Assert.Equal(m.MonitorId, report.GetProperty("monitorId").GetString());
        // A failed check has no response body to validate.
        Assert.Equal(0, report.GetProperty("totalChecksWithValidation").GetInt32());
        await Error("get_schema_drift_report", new() { ["monitorId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task Get_monitoring_sync_status_of_an_unpublished_spec_measures_nothing() => await WithMonitor(async m =>
    {
        var status = await Ok("get_monitoring_sync_status", new() { ["specId"] = m.SpecId, ["environmentId"] = m.EnvironmentId });
        // With no published version there is nothing to cover: 0 endpoints and 100 percent
        // coverage.
        Assert.Equal(0, status.GetProperty("totalEndpoints").GetInt32());
        Assert.Equal(100, status.GetProperty("coveragePercent").GetDouble());
        // An unknown environment is an error.
        await Error("get_monitoring_sync_status", new() { ["specId"] = m.SpecId, ["environmentId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task Get_monitoring_settings_reads_the_defaults()
    {
        var settings = await Ok("get_monitoring_settings");
        Assert.True(settings.GetProperty("retentionDays").GetInt32() > 0, settings.ToString());
        Assert.True(settings.GetProperty("defaultIncidentThreshold").GetInt32() > 0, settings.ToString());
    }

    [Fact]
    public async Task Update_monitoring_settings_changes_one_and_keeps_the_rest()
    {
        var before = await Ok("get_monitoring_settings");
        // Only retentionDays is sent; the other settings must keep their values.
        var updated = (await Ok("update_monitoring_settings", new() { ["retentionDays"] = 7 })).GetProperty("settings");
        Assert.Equal(7, updated.GetProperty("retentionDays").GetInt32());
        var after = await Ok("get_monitoring_settings");
        Assert.Equal(7, after.GetProperty("retentionDays").GetInt32());
        Assert.Equal(before.GetProperty("defaultCheckIntervalSeconds").GetInt32(), after.GetProperty("defaultCheckIntervalSeconds").GetInt32());
        Assert.Equal(before.GetProperty("defaultSchemaValidationMode").GetString(), after.GetProperty("defaultSchemaValidationMode").GetString());
        // An unknown validation mode is refused.
        await Error("update_monitoring_settings", new() { ["defaultSchemaValidationMode"] = "loud" });
        // The server is shared across tests, so the retention is set back to its earlier value.
        await Ok("update_monitoring_settings", new() { ["retentionDays"] = before.GetProperty("retentionDays").GetInt32() });
    }

    // ── helpers ──────────────────────────────────────────────────────────────────

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    private async Task<string> NewPolicy(string rules = Downtime) =>
        (await Ok("manage_alert_policy", new() { ["action"] = "create", ["name"] = "Policy " + Guid.NewGuid().ToString("N"), ["rules"] = rules }))
            .GetProperty("policyId").GetString()!;

    private async Task<string> NewEnvironment(Target target) =>
        (await Ok("create_environment", new() { ["name"] = "Mon " + target.Port, ["type"] = "custom", ["baseUrl"] = target.BaseUrl }))
            .GetProperty("id").GetString()!;

    private async Task Trigger(Monitored m, int times)
    {
        for (var i = 0; i < times; i++)
            await Ok("manage_monitor", new() { ["action"] = "trigger_check", ["monitorId"] = m.MonitorId });
    }

    private sealed record Monitored(Target Target, string EnvironmentId, string SpecId, string VersionId, string PingEndpointId, string MonitorId);

    /// <summary>Runs <paramref name="body"/> on a monitor of GET /ping made by generate_monitors_from_spec
    /// from an imported spec's version, in a new environment on a fresh target; then deletes the
    /// environment's monitors, the spec and the environment.</summary>
    private async Task WithMonitor(Func<Monitored, Task> body)
    {
        using var target = new Target();
        var environmentId = await NewEnvironment(target);
        // Each import gets its own title, so specs from different tests stay apart.
        var specId = (await Ok("import_spec", new() { ["content"] = Spec.Replace("Watched", "Watched " + Guid.NewGuid().ToString("N")) }))
            .GetProperty("specificationId").GetString()!;
        try
        {
            // A fresh import has a single version.
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            var preview = (await Ok("generate_monitors_from_spec", new() { ["action"] = "preview", ["specId"] = specId, ["specVersionId"] = versionId })).GetProperty("endpoints");
            var pingId = preview.EnumerateArray().Single(e => e.GetProperty("path").GetString() == "/ping").GetProperty("endpointPublicId").GetString()!;
            var created = await Ok("generate_monitors_from_spec", new() { ["action"] = "create", ["specId"] = specId, ["specVersionId"] = versionId, ["environmentId"] = environmentId, ["endpoints"] = $$"""[{"endpointPublicId":"{{pingId}}"}]""" });
            var monitorId = Assert.Single(created.GetProperty("monitors").EnumerateArray()).GetProperty("id").GetString()!;
            await body(new Monitored(target, environmentId, specId, versionId, pingId, monitorId));
        }
        finally
        {
            // Every monitor of this environment is deleted, including any made inside the body;
            // server.Call keeps cleanup failures from hiding the body's result.
            foreach (var monitor in (await Ok("list_monitors")).GetProperty("monitors").EnumerateArray())
                if (monitor.GetProperty("environmentId").GetString() == environmentId)
                    await server.Call("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = monitor.GetProperty("id").GetString() });
            await server.Call("delete_spec", new() { ["specId"] = specId });
            await server.Call("delete_environment", new() { ["environmentId"] = environmentId });
        }
    }

    /// <summary>The target API: a listener on 127.0.0.1 that tells whether anything connected.</summary>
    private sealed class Target : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public Target() => _listener.Start();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>
        /// No connection is ever accepted, so any connection made stays pending and shows here.
        /// </summary>
        public bool Reached => _listener.Pending();
        public void Dispose() => _listener.Stop();
    }
}
