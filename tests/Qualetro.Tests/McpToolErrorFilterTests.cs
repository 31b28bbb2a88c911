using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The error filter of the tools: the project's own argument guards and a stale row version reach
/// the caller with their message, through the one shared server.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class McpToolErrorFilterTests(McpServerFixture server)
{
    [Fact]
    public async Task Create_project_with_an_empty_name_answers_the_domain_guard_message()
    {
        // This runs in the fixture's organization and project context; the message begins with the
        // domain guard's text.
        var (json, isError) = await server.Call("create_project", new() { ["name"] = "" });
        Assert.True(isError, json.ToString());
        Assert.StartsWith("Project name is required.", json.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_runtime_guard_and_a_missing_required_argument_answer_their_message()
    {
        // An empty name is caught at run time, and the message names the argument.
        var (suite, isError) = await server.Call("create_test_suite", new() { ["name"] = "" });
        Assert.True(isError, suite.ToString());
        Assert.Contains("'name'", suite.GetProperty("error").GetString());

        // The required policyId is left out entirely; the message names it.
        var (policy, refused) = await server.Call("delete_header_policy");
        Assert.True(refused, policy.ToString());
        Assert.Contains("'policyId'", policy.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Update_spec_with_a_stale_row_version_answers_a_concurrency_conflict()
    {
        // The name is new on each run, since the shared database keeps specs of earlier tests.
        var (created, _) = await server.Call("create_spec", new() { ["name"] = "Spec " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" });
        var specId = created.GetProperty("specId").GetString();
        try
        {
            var (spec, _) = await server.Call("get_spec", new() { ["specId"] = specId });
            // This one rowVersion is sent twice. The first update changes the stored version, so
            // the second, with the old value, must be refused.
            var stale = spec.GetProperty("rowVersion").GetString();
            var (updated, isError) = await server.Call("update_spec", new() { ["specId"] = specId, ["rowVersion"] = stale, ["description"] = "first" });
            Assert.False(isError, updated.ToString());

            var (json, refused) = await server.Call("update_spec", new() { ["specId"] = specId, ["rowVersion"] = stale, ["description"] = "second" });
            Assert.True(refused, json.ToString());
            Assert.Equal("CONCURRENCY_CONFLICT", json.GetProperty("code").GetString());
            Assert.Contains("rowVersion", json.GetProperty("error").GetString());
        }
        finally
        {
            // The spec is deleted even when an assertion fails; the result is not checked.
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }
}
