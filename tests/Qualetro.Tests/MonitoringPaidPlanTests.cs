using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.Tenancy;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Monitoring on a paid plan, in the program hosted in the test, against the test's target API:
/// checks by hand and on schedule, incidents and alerts, maintenance windows, check retention,
/// and the monitor's schedule kept across a restart on the same database.
/// </summary>
[Collection(ProgramHost.Collection)]
public class MonitoringPaidPlanTests(ProgramHost host)
{
    [Fact]
    public async Task A_failing_target_opens_an_incident_that_alerts_and_notifies_and_recovery_resolves_it()
    {
        host.PutOnPaidPlan(PlanTier.Pro);
        var (missing, isError) = await host.Call("manage_monitor", new() { ["action"] = "create", ["name"] = "No target" });
        Assert.True(isError);
        Assert.Contains("targetUrl is required", missing.ToString());
        var failing = true;
        Task Answer(HttpContext context)
        {
            context.Response.StatusCode = failing ? 503 : 200;
            return context.Response.WriteAsJsonAsync(new { ok = !failing });
        }

        // A maintenance window silences a failing monitor: no incident while it is active.
        var (silenced, _) = await NewMonitor(Answer);
        await Ok("manage_maintenance_window", new() { ["action"] = "create_for_monitor", ["monitorId"] = silenced, ["title"] = "Deploy", ["startsAt"] = DateTime.UtcNow.AddMinutes(-1).ToString("O"), ["endsAt"] = DateTime.UtcNow.AddHours(1).ToString("O") });
        for (var i = 0; i < 3; i++)
            Assert.Equal(503, (await Trigger(silenced)).GetProperty("statusCode").GetInt32());
        Assert.Equal(0, (await Incidents(silenced)).GetProperty("totalCount").GetInt32());
        await Ok("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = silenced });

        var (monitorId, name) = await NewMonitor(Answer);
        await Ok("manage_monitor", new() { ["action"] = "toggle_custom_alerts", ["monitorId"] = monitorId, ["useCustomAlerts"] = true });
        var check = await Trigger(monitorId);
        Assert.False(check.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(503, check.GetProperty("statusCode").GetInt32());
        Assert.Equal(0, (await Incidents(monitorId)).GetProperty("totalCount").GetInt32());
        await Trigger(monitorId);
        await Trigger(monitorId);
        var incident = Assert.Single((await Incidents(monitorId)).GetProperty("items").EnumerateArray());
        await Ok("manage_incident", new() { ["action"] = "acknowledge", ["incidentIds"] = incident.GetProperty("id").GetString() });
        Assert.Equal(1, (await Ok("list_incidents", new() { ["monitorId"] = monitorId, ["status"] = "acknowledged" })).GetProperty("totalCount").GetInt32());
        var alert = (await Ok("get_monitor", new() { ["monitorId"] = monitorId, ["includeAlertHistory"] = true })).GetProperty("alertHistory")[0];
        Assert.Equal("firing", alert.GetProperty("state").GetString(), ignoreCase: true);
        await Notified(name, "incident");
        // The e-mail digest job mails the pending monitoring events (through the e-mail stand-in).
        for (var i = 0; i < 60 && !Azure.Communication.Email.EmailClient.Outbox.Any(m => m.Html?.Contains(name) == true); i++)
        {
            host.Services.GetRequiredService<IRecurringJobManager>().Trigger("email-digest");
            await Task.Delay(1000);
        }
        Assert.Contains(Azure.Communication.Email.EmailClient.Outbox, m => m.Html?.Contains(name) == true && m.Subject.StartsWith("[Qualetro]"));

        failing = false;
        Assert.True((await Trigger(monitorId)).GetProperty("isSuccess").GetBoolean());
        incident = Assert.Single((await Incidents(monitorId)).GetProperty("items").EnumerateArray());
        Assert.Equal("resolved", incident.GetProperty("status").GetString(), ignoreCase: true);
        await Notified(name, "resolved");
        await Ok("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = monitorId });
    }

    [Fact]
    public async Task A_monitors_schedule_and_the_check_retention_run_through_the_job_server()
    {
        host.PutOnPaidPlan(PlanTier.Pro);
        var (monitorId, _) = await NewMonitor(context => context.Response.WriteAsJsonAsync(new { ok = true }));
        var jobs = host.Services.GetRequiredService<IRecurringJobManager>();
        jobs.Trigger("monitor-" + monitorId);
        var checks = await Checks(monitorId, count => count == 1);
        var check = checks.GetProperty("items")[0];
        Assert.True(check.GetProperty("isSuccess").GetBoolean(), checks + host.Log);
        Assert.True(check.GetProperty("responseTimeMs").GetInt64() >= 0);

        // Retention: a check older than the 30 days kept by default goes, a new one stays.
        await Trigger(monitorId);
        using (var scope = host.Services.CreateScope())
        using (TenantFilterSuppression.Suppress())
        {
            var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
            var id = await db.Monitors.Where(m => m.PublicId == Guid.Parse(monitorId)).Select(m => m.Id).SingleAsync();
            var oldest = await db.MonitorChecks.Where(c => c.MonitorId == id).OrderBy(c => c.ExecutedAt).Select(c => c.Id).FirstAsync();
            await db.MonitorChecks.Where(c => c.Id == oldest).ExecuteUpdateAsync(u => u.SetProperty(c => c.ExecutedAt, DateTime.UtcNow.AddDays(-31)));
        }
        jobs.Trigger("monitor-check-retention");
        await Checks(monitorId, count => count == 1);
        await Ok("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = monitorId });
    }

    [Fact]
    public async Task The_monitoring_resource_covers_a_projects_monitors_behind_the_first_hundred_and_its_incident_behind_a_hundred_newer_ones_of_the_organization()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        Task Down(HttpContext context) { context.Response.StatusCode = 503; return Task.CompletedTask; }
        await host.SetContext(null);
        var projectId = (await Ok("create_project", new() { ["name"] = "Busy " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        await host.SetContext(projectId);
        var monitors = new List<(string Id, string Name)>();
        for (var i = 0; i <= 100; i++)
            monitors.Add(await NewMonitor(Down));
        // The project's monitor listed last (by name) goes down first, then a hundred of another project.
        var last = monitors.MaxBy(m => m.Name, StringComparer.Ordinal).Id;
        await host.SetContext(host.ProjectId);
        var others = new List<string>();
        for (var i = 0; i < 100; i++)
            others.Add((await NewMonitor(Down)).Id);
        foreach (var monitorId in others.Prepend(last))
            for (var i = 0; i < 3; i++)
                await Trigger(monitorId);

        var read = await host.Client.ReadResourceAsync($"qualetro://projects/{projectId}/monitoring");
        var root = JsonDocument.Parse(((TextResourceContents)read.Contents[0]).Text).RootElement;
        Assert.Equal(101, root.GetProperty("summary").GetProperty("activeMonitors").GetInt32());
        Assert.Equal(1, root.GetProperty("summary").GetProperty("failingMonitors").GetInt32());
        Assert.Equal(last, Assert.Single(root.GetProperty("activeIncidents").EnumerateArray()).GetProperty("monitorId").GetString());
        foreach (var monitorId in monitors.Select(m => m.Id).Concat(others))
            await Ok("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = monitorId });
        await host.SetContext(null);
        await Ok("delete_project", new() { ["projectId"] = projectId });
        await host.SetContext(host.ProjectId);
    }

    /// <summary>Waits up to 30 s for the monitor's check count that the job server's runs give.</summary>
    private async Task<JsonElement> Checks(string monitorId, Func<int, bool> expected)
    {
        var checks = default(JsonElement);
        for (var i = 0; i < 60; i++)
        {
            checks = await Ok("list_monitor_checks", new() { ["monitorId"] = monitorId });
            if (expected(checks.GetProperty("totalCount").GetInt32())) return checks;
            await Task.Delay(500);
        }
        Assert.Fail($"Unexpected checks: {checks}\n{host.Log}");
        return checks;
    }

    [Fact]
    public async Task A_monitors_schedule_is_still_there_after_the_program_restarts_on_its_database()
    {
        string jobId;
        string connectionString;
        await using (var first = await ProgramHost.StartAsync())
        {
            first.PutOnPaidPlan(PlanTier.Pro);
            var (made, isError) = await first.Call("manage_monitor", new() { ["action"] = "create", ["name"] = "Kept", ["targetUrl"] = TargetApi.Url + "/kept" });
            Assert.False(isError, made + first.Log);
            jobId = "monitor-" + made.GetProperty("monitorId").GetString();
            connectionString = first.ConnectionString;
        }
        await using var second = await ProgramHost.StartAsync(connectionString: connectionString);
        using var connection = second.Services.GetRequiredService<JobStorage>().GetConnection();
        Assert.Contains(connection.GetRecurringJobs(), job => job.Id == jobId);
    }

    // ── helpers ──────────────────────────────────────────────────────────────────

    /// <summary>A monitor made by manage_monitor 'create' of a fresh path on the target, answered by <paramref name="answer"/>.</summary>
    private async Task<(string Id, string Name)> NewMonitor(Func<HttpContext, Task> answer)
    {
        var path = "/health/" + Guid.NewGuid().ToString("N");
        var previous = host.Target.Handle;
        host.Target.Handle = context => context.Request.Path == path ? answer(context) : previous(context);
        var made = await Ok("manage_monitor", new() { ["action"] = "create", ["name"] = "Health " + path, ["targetUrl"] = TargetApi.Url + path, ["intervalSeconds"] = 3600 });
        return (made.GetProperty("monitorId").GetString()!, made.GetProperty("name").GetString()!);
    }

    private async Task<JsonElement> Trigger(string monitorId) =>
        (await Ok("manage_monitor", new() { ["action"] = "trigger_check", ["monitorId"] = monitorId })).GetProperty("check");

    private Task<JsonElement> Incidents(string monitorId) => Ok("list_incidents", new() { ["monitorId"] = monitorId });

    /// <summary>Waits for the in-app notification of the monitor (fanned out by a background job) that has <paramref name="word"/>.</summary>
    private async Task Notified(string monitorName, string word)
    {
        var list = default(JsonElement);
        for (var i = 0; i < 60; i++)
        {
            list = await Ok("list_notifications", new() { ["take"] = 100 });
            if (list.GetProperty("items").EnumerateArray().Any(n => n.ToString().Contains(monitorName) && n.ToString().Contains(word, StringComparison.OrdinalIgnoreCase)))
                return;
            await Task.Delay(500);
        }
        Assert.Fail($"No '{word}' notification of {monitorName}: {list}\n{host.Log}");
    }

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }
}
