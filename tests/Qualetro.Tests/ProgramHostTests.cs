using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Qualetro.Modules.Billing.Domain.Enums;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The program hosted in the test: the plan check against the billing stand-in, and a test case run
/// by the program's own runner against the test's target API.
/// </summary>
[Collection(ProgramHost.Collection)]
public class ProgramHostTests(ProgramHost host)
{
    [Fact]
    public async Task Manage_monitor_is_refused_on_the_Free_plan_and_works_on_a_paid_one()
    {
        var create = new Dictionary<string, object?> { ["action"] = "create", ["name"] = "Ping", ["targetUrl"] = TargetApi.Url + "/ping" };
        // The shared host may still be on a paid plan from an earlier test, so Free is set first.
        host.PutOnPaidPlan(PlanTier.Free);
        var (refused, isError) = await host.Call("manage_monitor", create);
        Assert.True(isError);
        // Only the word "limit" in the refusal is pinned, not the whole message.
        Assert.Contains("limit", refused.ToString(), StringComparison.OrdinalIgnoreCase);

        host.PutOnPaidPlan(PlanTier.Pro);
        var (made, failed) = await host.Call("manage_monitor", create);
        Assert.False(failed, made + host.Log);
        // Deleted so later tests on the shared database see no monitor from this one. The delete's
        // result is not checked.
        await host.Call("manage_monitor", new() { ["action"] = "delete", ["monitorId"] = made.GetProperty("monitorId").GetString() });
    }

    [Fact]
    public async Task Run_test_case_reads_the_targets_answer_and_reports_a_failing_assertion()
    {
        // The new Handle stays in place for later tests on the shared host.
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { status = "up", items = new[] { 1, 2 } });
        var (environment, _) = await host.Call("create_environment", new() { ["name"] = "Target", ["type"] = "custom", ["baseUrl"] = TargetApi.Url });
        var (suite, _) = await host.Call("create_test_suite", new() { ["name"] = "Against the target" });
        async Task<JsonElement> Run(string expectedStatus)
        {
            var (testCase, isError) = await host.Call("create_test_case_with_request", new()
            {
                ["testSuiteId"] = suite.GetProperty("id").GetString(), ["name"] = "Ping " + expectedStatus, ["method"] = "get", ["url"] = "/ping",
                ["assertions"] = $$"""[{"type":"status","operator":"equals","expectedValue":"200"},{"type":"jsonpath","target":"$.status","operator":"equals","expectedValue":"{{expectedStatus}}"}]""",
            });
            Assert.False(isError, testCase.ToString());
            var (run, failed) = await host.Call("run_test_case", new() { ["testCaseId"] = testCase.GetProperty("id").GetString(), ["environmentId"] = environment.GetProperty("id").GetString() });
            Assert.False(failed, run.ToString());
            return run;
        }

        var passed = await Run("up");
        Assert.True(passed.GetProperty("passed").GetBoolean(), passed.ToString());
        Assert.Contains(host.Target.Requests, r => r.Method == "GET" && r.PathAndQuery == "/ping");

        // Each Run makes a new test case, named by its expected status, against the same suite and
        // environment.
        var failing = await Run("down");
        Assert.False(failing.GetProperty("passed").GetBoolean());
        var jsonPath = failing.GetProperty("assertionResults")[1];
        // The actual value is the target's "up" even though the case expected "down".
        Assert.Equal("up", jsonPath.GetProperty("actualValue").GetString());
        Assert.False(jsonPath.GetProperty("passed").GetBoolean());
    }
}
