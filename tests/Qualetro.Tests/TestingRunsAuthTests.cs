using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// What is done with a recorded run (export, status, share links, bulk delete), schedules run by
/// the program's recurring job, OAuth2 tokens from the test's own token endpoint, environment auth
/// and the project's testing settings.
/// </summary>
[Collection(ProgramHost.Collection)]
public class TestingRunsAuthTests(ProgramHost host)
{
    /// <summary>
    /// Records one run of a single passing case against the target, in a fresh suite.
    /// </summary>
    private async Task<(string SuiteId, string RunId)> RecordedRun()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        var suiteId = await host.NewSuite();
        await host.NewCase(suiteId, "get", "/run", assertions: """[{"type":"status","operator":"eq","expectedValue":"200"}]""");
        var run = await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = await host.TargetEnvironment() });
        return (suiteId, run.Id("testRunId"));
    }

    [Fact]
    public async Task A_run_is_exported_as_json_and_junit_and_its_status_polled()
    {
        var (_, runId) = await RecordedRun();
        var json = await host.Ok("export_test_run", new() { ["testRunId"] = runId });
        Assert.Equal("application/json", json.GetProperty("contentType").GetString());
        var junit = await host.Ok("export_test_run", new() { ["testRunId"] = runId, ["format"] = "junit" });
        Assert.Contains("<testsuite", junit.GetProperty("content").GetString());
        // The XML declaration must come first in the JUnit content.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", junit.GetProperty("content").GetString());
        var status = await host.Ok("get_cli_run_status", new() { ["testRunId"] = runId });
        // The single case of the recorded run counts as both completed and passed.
        Assert.Equal(1, status.GetProperty("completedCases").GetInt32());
        Assert.Equal(1, status.GetProperty("passedCases").GetInt32());
    }

    [Fact]
    public async Task Share_links_of_a_run_are_created_extended_listed_and_revoked()
    {
        var (_, runId) = await RecordedRun();
        // The link starts with 1 hour. Checking for more than 47 hours after extending passes
        // whether the 48 hours count from now or from the old expiry.
        var created = await host.Ok("manage_shared_report", new() { ["action"] = "create", ["testRunId"] = runId, ["accessLevel"] = "public", ["expiresInHours"] = 1 });
        var reportId = created.GetProperty("report").Id();
        var extended = await host.Ok("manage_shared_report", new() { ["action"] = "extend", ["sharedReportId"] = reportId, ["expiresInHours"] = 48 });
        Assert.True(extended.GetProperty("report").GetProperty("expiresAt").GetDateTime() > DateTime.UtcNow.AddHours(47));
        Assert.Contains(reportId, (await host.Ok("list_shared_reports", new() { ["testRunId"] = runId })).ToString());
        await host.Ok("manage_shared_report", new() { ["action"] = "revoke", ["sharedReportId"] = reportId });
        var listed = await host.Ok("list_shared_reports", new() { ["testRunId"] = runId });
        // The list's array property is not taken by name. A revoked report may still be listed,
        // but never as active.
        Assert.DoesNotContain(listed.EnumerateObject().First(p => p.Value.ValueKind == JsonValueKind.Array).Value.EnumerateArray(),
            r => r.Id() == reportId && r.GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task Bulk_delete_removes_the_runs_from_the_history()
    {
        var (suiteId, first) = await RecordedRun();
        // The second run is started without an environment.
        var second = (await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId })).Id("testRunId");
        var deleted = await host.Ok("bulk_delete_test_runs", new() { ["testRunIds"] = first + "," + second });
        Assert.Equal(2, deleted.GetProperty("deleted").GetInt32());
        // The suite is new to this test, so a total of 0 means both runs are gone.
        Assert.Equal(0, (await host.Ok("get_test_results", new() { ["testSuiteId"] = suiteId })).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task A_schedule_registers_a_recurring_job_that_runs_its_suite_against_the_target()
    {
        // The host is on the Pro tier before the schedule is made.
        host.PutOnPaidPlan(Qualetro.Modules.Billing.Domain.Enums.PlanTier.Pro);
        // A unique path makes Received count only the request the scheduled job sends.
        var path = "/scheduled-" + Guid.NewGuid().ToString("N")[..6];
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        var suiteId = await host.NewSuite();
        await host.NewCase(suiteId, "get", path);
        var created = await host.Ok("manage_test_schedule", new()
        {
            ["action"] = "create", ["testSuiteId"] = suiteId, ["name"] = "Nightly", ["cronExpression"] = "0 2 * * *", ["environmentId"] = await host.TargetEnvironment(),
        });
        var scheduleId = created.GetProperty("schedule").Id("scheduleId");
        await host.Ok("manage_test_schedule", new() { ["action"] = "update", ["scheduleId"] = scheduleId, ["cronExpression"] = "30 3 * * *" });
        Assert.Contains("30 3 * * *", (await host.Ok("list_test_schedules", new() { ["scheduleId"] = scheduleId })).ToString());

        using (var connection = JobStorage.Current.GetConnection())
        {
            // The recurring job's id is "scheduled-test-" followed by the schedule id.
            var job = connection.GetRecurringJobs().Single(j => j.Id == "scheduled-test-" + scheduleId).Job;
            DirectModeCaller.SignIn(host.Services, host.Principal); // as the program's Hangfire workers, started signed in
            using var scope = host.Services.CreateScope();
            // Calls the job's method directly, on an instance resolved from a fresh scope, instead
            // of waiting for the cron time. The method is awaited as a Task.
            await (Task)job.Method.Invoke(scope.ServiceProvider.GetRequiredService(job.Type), job.Args.ToArray())!;
        }
        // One request at the path shows the job ran its suite against the target's environment.
        Assert.Single(host.Received(path));
        Assert.Equal(1, (await host.Ok("get_test_results", new() { ["testSuiteId"] = suiteId })).GetProperty("totalCount").GetInt32());
        var triggered = await host.Ok("manage_test_schedule", new() { ["action"] = "trigger", ["scheduleId"] = scheduleId });
        var history = await host.Ok("get_test_results", new() { ["testSuiteId"] = suiteId });
        // The triggered run is added to the job's run, making 2 runs in the history.
        Assert.Equal(2, history.GetProperty("totalCount").GetInt32());
        Assert.Contains(history.GetProperty("items").EnumerateArray(), r => r.Id() == triggered.Id("runId"));
        // Running the schedule fills in its lastRunAt.
        Assert.DoesNotContain("\"lastRunAt\":null", (await host.Ok("list_test_schedules", new() { ["testSuiteId"] = suiteId })).ToString());

        // Disabling the schedule must remove its recurring job.
        await host.Ok("manage_test_schedule", new() { ["action"] = "toggle", ["scheduleId"] = scheduleId, ["isEnabled"] = false });
        using (var connection = JobStorage.Current.GetConnection())
            Assert.DoesNotContain(connection.GetRecurringJobs(), j => j.Id == "scheduled-test-" + scheduleId);
        // The schedule is re-enabled before it is deleted, so the check below shows that deleting
        // an enabled schedule removes its job.
        await host.Ok("manage_test_schedule", new() { ["action"] = "toggle", ["scheduleId"] = scheduleId, ["isEnabled"] = true });
        await host.Ok("manage_test_schedule", new() { ["action"] = "delete", ["scheduleId"] = scheduleId });
        using (var connection = JobStorage.Current.GetConnection())
            Assert.DoesNotContain(connection.GetRecurringJobs(), j => j.Id == "scheduled-test-" + scheduleId);
    }

    [Fact]
    public async Task An_OAuth2_token_is_requested_from_the_targets_token_endpoint_refreshed_listed_and_deleted()
    {
        // The counter makes each issued token distinct, "at-1" then "at-2".
        var issued = 0;
        host.Target.Handle = async context =>
        {
            var form = await context.Request.ReadFormAsync();
            // The scope is echoed from the form, so the token carries the configured "read" scope.
            await context.Response.WriteAsJsonAsync(new { access_token = "at-" + ++issued, refresh_token = "rt", expires_in = 3600, scope = form["scope"].ToString(), token_type = "Bearer" });
        };
        var environmentId = await host.TargetEnvironment();
        await host.Ok("set_environment_auth", new()
        {
            ["environmentId"] = environmentId,
            ["advancedConfigJson"] = $$"""{"type":"oauth2","grantType":"clientCredentials","tokenUrl":"{{TargetApi.Url}}/token","clientId":"cid","clientSecret":"secret","scope":"read"}""",
        });
        var requested = await host.Ok("manage_oauth2_token", new() { ["action"] = "request", ["environmentId"] = environmentId, ["tokenName"] = "ci" });
        var tokenId = requested.GetProperty("token").Id();
        // The first token uses the client credentials grant. The refresh below must use the
        // refresh token grant.
        Assert.Contains("grant_type=client_credentials", host.Received("/token").Last().Body);
        var refreshed = await host.Ok("manage_oauth2_token", new() { ["action"] = "refresh", ["tokenId"] = tokenId });
        Assert.Contains("grant_type=refresh_token", host.Received("/token").Last().Body);
        var tokens = await host.Ok("list_oauth2_tokens", new() { ["environmentId"] = environmentId });
        // The refreshed token's id is looked up, since it may differ from the first token's id.
        Assert.Contains(tokens.GetProperty("tokens").EnumerateArray(), t => t.Id() == refreshed.GetProperty("token").Id());
        await host.Ok("manage_oauth2_token", new() { ["action"] = "delete", ["tokenId"] = refreshed.GetProperty("token").Id() });
        Assert.DoesNotContain(refreshed.GetProperty("token").Id(), (await host.Ok("list_oauth2_tokens", new() { ["environmentId"] = environmentId })).ToString());
    }

    [Fact]
    public async Task Environment_auth_is_copied_resolved_for_a_case_and_tested_against_the_target()
    {
        host.Target.Handle = context =>
        {
            // Only "Bearer good" gets a 200. Any other Authorization header, or none, gets 401.
            context.Response.StatusCode = context.Request.Headers.Authorization == "Bearer good" ? 200 : 401;
            return Task.CompletedTask;
        };
        var source = await host.TargetEnvironment();
        var target = await host.TargetEnvironment();
        await host.Ok("set_environment_auth", new() { ["environmentId"] = source, ["type"] = "bearer", ["token"] = "good" });
        // Auth is set only on the source, so the passing run in the target environment shows the
        // copied auth being applied.
        Assert.Equal("copied", (await host.Ok("copy_environment_auth", new() { ["sourceEnvironmentId"] = source, ["targetEnvironmentId"] = target })).GetProperty("status").GetString());

        var caseId = await host.NewCase(await host.NewSuite(), "get", "/secure", assertions: """[{"type":"status","operator":"eq","expectedValue":"200"}]""");
        var resolved = await host.Ok("get_resolved_auth", new() { ["entityId"] = caseId, ["entityType"] = "testCase", ["environmentId"] = target });
        Assert.Contains("bearer", resolved.GetProperty("authType").GetString(), StringComparison.OrdinalIgnoreCase);
        // The case has no auth of its own. It passes only with the bearer token resolved from the
        // target environment.
        Assert.True((await host.Ok("run_test_case", new() { ["testCaseId"] = caseId, ["environmentId"] = target })).GetProperty("passed").GetBoolean());

        var good = await host.Ok("test_auth_config", new() { ["testUrl"] = TargetApi.Url + "/secure", ["authConfigJson"] = """{"type":"bearer","token":"good"}""" });
        Assert.True(good.GetProperty("success").GetBoolean(), good.ToString());
        var bad = await host.Ok("test_auth_config", new() { ["testUrl"] = TargetApi.Url + "/secure", ["authConfigJson"] = """{"type":"bearer","token":"bad"}""" });
        // A rejected token still comes back as a successful tool call, with the target's 401 in
        // the result.
        Assert.Equal(401, bad.GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task Testing_settings_are_read_and_changed_and_environments_verified()
    {
        var before = (await host.Ok("get_testing_settings")).GetProperty("schemaNullMode").GetString();
        // Switches to whichever mode is not set now, so the change can be seen.
        var other = before == "strict" ? "allowNulls" : "strict";
        await host.Ok("update_testing_settings", new() { ["schemaNullMode"] = other });
        Assert.Equal(other, (await host.Ok("get_testing_settings")).GetProperty("schemaNullMode").GetString(), ignoreCase: true);
        // The settings are shared by every test on the host, so the old mode is put back.
        await host.Ok("update_testing_settings", new() { ["schemaNullMode"] = before });

        var environmentId = await host.TargetEnvironment();
        Assert.Contains(environmentId, (await host.Ok("get_environment_verification")).ToString());
    }

    [Fact]
    public async Task Mistakes_in_run_schedule_and_auth_arguments_are_refused()
    {
        // An id that is not a GUID is refused, and the error names the argument.
        Assert.Contains("testRunIds", await host.Error("bulk_delete_test_runs", new() { ["testRunIds"] = "not-a-guid" }));
        Assert.Contains("Invalid action", await host.Error("manage_test_schedule", new() { ["action"] = "pause", ["scheduleId"] = Guid.NewGuid().ToString() }));
        Assert.Contains("entityType", await host.Error("get_resolved_auth", new() { ["entityId"] = Guid.NewGuid().ToString(), ["entityType"] = "project" }));
    }
}
