using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Scenarios, their steps, waits, conditions and response extractions, run by the program's own
/// runner against the test's target through the in-process host.
/// </summary>
[Collection(ProgramHost.Collection)]
public class TestingScenariosTests(ProgramHost host)
{
    /// <summary>
    /// The target answers /login with the token and every other path with the Authorization header
    /// it got, echoed as "user". The /me assertion therefore passes only if the runner put the
    /// extracted token into the header.
    /// </summary>
    [Fact]
    public async Task A_scenario_extracts_a_token_from_one_response_and_sends_it_in_the_next()
    {
        // A fresh value per run, so nothing left in the shared host by another test can satisfy
        // the assertions.
        var token = Guid.NewGuid().ToString("N");
        host.Target.Handle = context => context.Request.Path == "/login"
            ? context.Response.WriteAsJsonAsync(new { token })
            : context.Response.WriteAsJsonAsync(new { user = context.Request.Headers.Authorization.ToString() });
        var environmentId = await host.TargetEnvironment();
        var suiteId = await host.NewSuite();
        var login = await host.NewCase(suiteId, "post", "/login", body: """{"user":"a"}""");
        await host.Ok("add_response_extraction", new() { ["testCaseId"] = login, ["variableName"] = "token", ["source"] = "body", ["jsonPath"] = "$.token" });
        // The headers string is a plain raw string, so "{{token}}" reaches the runner as a
        // variable to substitute. The assertions string is a $$ raw string, so there {{token}} is
        // the C# value itself.
        var me = await host.NewCase(suiteId, "get", "/me", headers: """[{"name":"Authorization","value":"Bearer {{token}}"}]""",
            assertions: $$"""[{"type":"jsonpath","target":"$.user","operator":"equals","expectedValue":"Bearer {{token}}"}]""");
        var scenario = await host.Ok("create_scenario", new()
        {
            ["name"] = "Login then me", ["steps"] = $$"""[{"testCaseId":"{{login}}"},{"waitDurationMs":10},{"testCaseId":"{{me}}"}]""",
        });
        Assert.Equal(3, scenario.GetProperty("stepsAdded").GetInt32());

        var run = await host.Ok("run_scenario", new() { ["scenarioId"] = scenario.Id(), ["environmentId"] = environmentId });
        Assert.True(run.GetProperty("allPassed").GetBoolean(), run.ToString());
        // After the run, the extracted value is kept under the extraction's variableName.
        Assert.Equal(token, run.GetProperty("runtimeVariables").GetProperty("token").GetString());
        // Checks what actually arrived at the target, not only what the result reports.
        Assert.Equal("Bearer " + token, host.Received("/me").Last().Headers["Authorization"]);

        var runs = await host.Ok("list_scenario_runs", new() { ["scenarioId"] = scenario.Id() });
        // The scenario is new, so its one run is the first item.
        Assert.Equal(run.Id("scenarioRunId"), runs.GetProperty("items")[0].Id());
        var detail = await host.Ok("list_scenario_runs", new() { ["runId"] = run.Id("scenarioRunId") });
        // Passed and skipped are summed so the check holds whichever way the wait step is counted.
        Assert.Equal(3, detail.GetProperty("run").GetProperty("passedSteps").GetInt32() + detail.GetProperty("run").GetProperty("skippedSteps").GetInt32());
        var listed = await host.Ok("list_scenarios");
        Assert.Contains(listed.GetProperty("items").EnumerateArray(), s => s.Id() == scenario.Id() && s.GetProperty("stepCount").GetInt32() == 3);
    }

    [Fact]
    public async Task A_step_whose_condition_is_not_met_is_skipped_and_a_disabled_step_does_not_run()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        var environmentId = await host.TargetEnvironment();
        var suiteId = await host.NewSuite();
        var first = await host.NewCase(suiteId, "get", "/first");
        var onError = await host.NewCase(suiteId, "get", "/on-error");
        var scenarioId = (await host.Ok("create_scenario", new() { ["name"] = "Conditions" })).Id();
        await host.Ok("add_scenario_step", new() { ["scenarioId"] = scenarioId, ["testCaseId"] = first });
        // Plain raw string, so "{{prevStatus}}" is left for the runner. The first step answers
        // 200, so the condition is false and this step is skipped.
        await host.Ok("add_scenario_step", new() { ["scenarioId"] = scenarioId, ["testCaseId"] = onError, ["condition"] = """{"if":"{{prevStatus}} == 500"}""" });
        var wait = await host.Ok("add_wait_step", new() { ["scenarioId"] = scenarioId, ["waitDurationMs"] = 5 });
        // The wait step is disabled after being added, so the run skips it instead of waiting.
        await host.Ok("update_scenario_step", new() { ["stepId"] = wait.Id("stepId"), ["isEnabled"] = false });

        var run = await host.Ok("run_scenario", new() { ["scenarioId"] = scenarioId, ["environmentId"] = environmentId });
        var steps = run.GetProperty("steps").EnumerateArray().ToArray();
        Assert.False(steps[0].GetProperty("wasSkipped").GetBoolean());
        Assert.True(steps[1].GetProperty("wasSkipped").GetBoolean());
        Assert.Contains("Condition not met", steps[1].GetProperty("skipReason").GetString());
        // Proves the skipped step sent nothing to the target, not only that it was reported
        // skipped.
        Assert.Empty(host.Received("/on-error"));
        // Two skipped: the step whose condition failed and the disabled wait.
        Assert.Equal(2, run.GetProperty("summary").GetProperty("skipped").GetInt32());
    }

    [Fact]
    public async Task A_step_whose_test_case_was_deleted_fails_and_the_run_is_still_recorded()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        var suiteId = await host.NewSuite();
        var kept = await host.NewCase(suiteId, "get", "/kept");
        var gone = await host.NewCase(suiteId, "get", "/gone");
        var scenario = await host.Ok("create_scenario", new() { ["name"] = "Deleted case", ["steps"] = $$"""[{"testCaseId":"{{kept}}"},{"testCaseId":"{{gone}}"}]""" });
        // Deleted after the scenario was built, so the second step still points at a case that no
        // longer exists.
        await host.Ok("delete_test_case", new() { ["testCaseId"] = gone });

        var run = await host.Ok("run_scenario", new() { ["scenarioId"] = scenario.Id(), ["environmentId"] = await host.TargetEnvironment() });
        Assert.False(run.GetProperty("allPassed").GetBoolean());
        // The failed run can still be read back by its id.
        var detail = await host.Ok("list_scenario_runs", new() { ["runId"] = run.Id("scenarioRunId") });
        // Only the kept case passed.
        Assert.Equal(1, detail.GetProperty("run").GetProperty("passedSteps").GetInt32());
    }

    [Fact]
    public async Task Scenario_steps_are_reordered_and_deleted()
    {
        var suiteId = await host.NewSuite();
        var a = await host.NewCase(suiteId, "get", "/a");
        var b = await host.NewCase(suiteId, "get", "/b");
        var scenario = await host.Ok("create_scenario", new() { ["name"] = "Order", ["steps"] = $$"""[{"testCaseId":"{{a}}"},{"testCaseId":"{{b}}"}]""" });
        var stepIds = scenario.GetProperty("steps").EnumerateArray().Select(s => s.Id()).ToArray();
        // The IDs go as one comma-separated string; this reverses the two steps.
        await host.Ok("reorder_scenario_steps", new() { ["scenarioId"] = scenario.Id(), ["orderedStepIds"] = stepIds[1] + "," + stepIds[0] });
        // Deletes the step for /a, now second, leaving one step.
        await host.Ok("delete_scenario_step", new() { ["stepId"] = stepIds[0] });
        // The remaining step, which pointed at /b, is pointed at /a instead.
        var retargeted = await host.Ok("update_scenario_step", new() { ["stepId"] = stepIds[1], ["testCaseId"] = a });
        Assert.Equal(a, retargeted.GetProperty("testCaseId").GetString());
        var listed = await host.Ok("list_scenarios");
        Assert.Equal(1, listed.GetProperty("items").EnumerateArray().Single(s => s.Id() == scenario.Id()).GetProperty("stepCount").GetInt32());
    }

    [Fact]
    public async Task Response_extractions_are_added_updated_reordered_and_deleted()
    {
        var caseId = await host.NewCase(await host.NewSuite(), "get", "/x");
        var first = await host.Ok("add_response_extraction", new() { ["testCaseId"] = caseId, ["variableName"] = "id", ["source"] = "body", ["jsonPath"] = "$.id" });
        var second = await host.Ok("add_response_extraction", new() { ["testCaseId"] = caseId, ["variableName"] = "where", ["source"] = "header", ["headerName"] = "Location" });
        // Switching the source to statusCode without a jsonPath is accepted.
        var updated = await host.Ok("update_response_extraction", new() { ["extractionId"] = first.Id(), ["variableName"] = "status", ["source"] = "statusCode" });
        Assert.Equal("status", updated.GetProperty("variableName").GetString());
        // Comma-separated, reversing the two extractions.
        await host.Ok("reorder_response_extractions", new() { ["testCaseId"] = caseId, ["orderedExtractionIds"] = second.Id() + "," + first.Id() });
        var extractions = (await host.Ok("list_test_cases", new() { ["testCaseId"] = caseId })).GetProperty("testCase").GetProperty("responseExtractions");
        Assert.Equal([second.Id(), first.Id()], extractions.EnumerateArray().Select(e => e.Id()));
        await host.Ok("delete_response_extraction", new() { ["extractionId"] = second.Id() });
        extractions = (await host.Ok("list_test_cases", new() { ["testCaseId"] = caseId })).GetProperty("testCase").GetProperty("responseExtractions");
        Assert.Equal(first.Id(), Assert.Single(extractions.EnumerateArray()).Id());
    }

    [Fact]
    public async Task Update_scenario_renames_it_and_delete_scenario_removes_it()
    {
        var scenarioId = (await host.Ok("create_scenario", new() { ["name"] = "Before" })).Id();
        // Tags are split on commas, trimmed, and blank entries dropped: "e2e, ,smoke" gives two
        // tags.
        var updated = await host.Ok("update_scenario", new() { ["scenarioId"] = scenarioId, ["name"] = "After", ["tags"] = "e2e, ,smoke" });
        Assert.Equal(["e2e", "smoke"], updated.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        await host.Ok("delete_scenario", new() { ["scenarioId"] = scenarioId });
        var listed = await host.Ok("list_scenarios");
        Assert.DoesNotContain(listed.GetProperty("items").EnumerateArray(), s => s.Id() == scenarioId);
    }

    [Fact]
    public async Task Mistakes_in_scenario_arguments_are_refused_before_anything_changes()
    {
        var scenarioId = (await host.Ok("create_scenario", new() { ["name"] = "Mistakes" })).Id();
        // " , ," holds no ID once blank entries are dropped.
        Assert.Contains("at least one step ID", await host.Error("reorder_scenario_steps", new() { ["scenarioId"] = scenarioId, ["orderedStepIds"] = " , ," }));
        // A step with neither a testCaseId nor a wait duration is refused, and the message names
        // testCaseId.
        Assert.Contains("testCaseId", await host.Error("create_scenario", new() { ["name"] = "Bad", ["steps"] = """[{"pause":1}]""" }));
    }
}
