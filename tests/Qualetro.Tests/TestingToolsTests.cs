using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The core of TestingTools (suites, cases, assertions, request configs, runs), through the one
/// shared server. Runs target a listener on 127.0.0.1 that the test opens, set as the base URL of
/// an environment; the SSRF guard refuses loopback, so a run reaches no socket there.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class TestingToolsTests(McpServerFixture server)
{
    [Fact]
    public async Task Create_test_suite_splits_and_trims_its_tags()
    {
        var suite = await Ok("create_test_suite", new() { ["name"] = "Created", ["description"] = "d", ["tags"] = " smoke, ,auth " });
        Assert.Equal("created", suite.GetProperty("status").GetString());
        Assert.Equal("Created", suite.GetProperty("name").GetString());
        // Whitespace is trimmed and the blank entry dropped: " smoke, ,auth " gives two tags.
        Assert.Equal(["smoke", "auth"], suite.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
    }

    [Fact]
    public async Task List_test_suites_counts_each_suites_cases()
    {
        var suiteId = await NewSuite();
        await NewCase(suiteId, "one");
        var list = await Ok("list_test_suites", new() { ["take"] = 500 });
        // A take of 500 is cut to 100, and the reply reports the take actually used.
        Assert.Equal(100, list.GetProperty("take").GetInt32());
        // Picked out by id because the shared server holds suites from other tests.
        var item = list.GetProperty("items").EnumerateArray().Single(s => s.GetProperty("id").GetString() == suiteId);
        Assert.Equal(1, item.GetProperty("testCaseCount").GetInt32());
    }

    [Fact]
    public async Task Get_test_suite_returns_its_cases_and_stats_when_asked()
    {
        var suiteId = await NewSuite();
        var caseId = await NewCase(suiteId, "one");
        var suite = await Ok("get_test_suite", new() { ["testSuiteId"] = suiteId, ["includeStats"] = true });
        Assert.Equal(caseId, Assert.Single(suite.GetProperty("testCases").EnumerateArray()).GetProperty("id").GetString());
        // No run yet, so the stats start at zero.
        Assert.Equal(0, suite.GetProperty("stats").GetProperty("totalRuns").GetInt32());
        // extractionVariables stays null unless asked for. Asked for on a suite with no
        // extractions, it is an empty array.
        Assert.Equal(JsonValueKind.Null, suite.GetProperty("extractionVariables").ValueKind);
        var withVariables = await Ok("get_test_suite", new() { ["testSuiteId"] = suiteId, ["includeExtractionVariables"] = true });
        Assert.Equal(0, withVariables.GetProperty("extractionVariables").GetArrayLength());
    }

    [Fact]
    public async Task Update_test_suite_changes_name_and_tags()
    {
        var suiteId = await NewSuite();
        await Ok("update_test_suite", new() { ["testSuiteId"] = suiteId, ["name"] = "Renamed", ["tags"] = "nightly" });
        var suite = await Ok("get_test_suite", new() { ["testSuiteId"] = suiteId });
        Assert.Equal("Renamed", suite.GetProperty("name").GetString());
        Assert.Equal("nightly", Assert.Single(suite.GetProperty("tags").EnumerateArray()).GetString());
    }

    [Fact]
    public async Task Delete_test_suite_makes_it_not_found()
    {
        var suiteId = await NewSuite();
        await Ok("delete_test_suite", new() { ["testSuiteId"] = suiteId });
        // Call reports a tool error through its flag instead of throwing, so Ok cannot be used
        // here.
        var (_, isError) = await server.Call("get_test_suite", new() { ["testSuiteId"] = suiteId });
        Assert.True(isError);
    }

    [Fact]
    public async Task Create_test_case_adds_a_named_case_without_request()
    {
        var suiteId = await NewSuite();
        var created = await Ok("create_test_case", new() { ["testSuiteId"] = suiteId, ["name"] = "bare" });
        var testCase = await Case(created.GetProperty("id").GetString()!);
        Assert.Equal("bare", testCase.GetProperty("name").GetString());
        // A case made without a request has a null requestConfig.
        Assert.Equal(JsonValueKind.Null, testCase.GetProperty("requestConfig").ValueKind);
    }

    [Fact]
    public async Task Create_test_case_with_request_stores_request_headers_and_assertions()
    {
        var suiteId = await NewSuite();
        var caseId = await NewCase(suiteId, "full");
        var testCase = await Case(caseId);
        var config = testCase.GetProperty("requestConfig");
        Assert.Equal("/ping", config.GetProperty("url").GetString());
        // The one header is NewCase's Accept header.
        Assert.Equal(1, config.GetProperty("headerCount").GetInt32());
        // The lowercase "status" given to NewCase is stored as "Status".
        Assert.Equal("Status", Assert.Single(testCase.GetProperty("assertions").EnumerateArray()).GetProperty("type").GetString());
    }

    [Fact]
    public async Task Update_test_case_renames_it()
    {
        var caseId = await NewCase(await NewSuite(), "old");
        await Ok("update_test_case", new() { ["testCaseId"] = caseId, ["name"] = "new" });
        Assert.Equal("new", (await Case(caseId)).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Delete_test_case_removes_it_from_its_suite()
    {
        var suiteId = await NewSuite();
        var gone = await NewCase(suiteId, "gone");
        var kept = await NewCase(suiteId, "kept");
        await Ok("delete_test_case", new() { ["testCaseId"] = gone });
        Assert.Equal([kept], await CaseIds(suiteId));
    }

    [Fact]
    public async Task List_test_cases_lists_a_suites_cases_in_order()
    {
        var suiteId = await NewSuite();
        var first = await NewCase(suiteId, "first");
        var second = await NewCase(suiteId, "second");
        Assert.Equal([first, second], await CaseIds(suiteId));
    }

    [Fact]
    public async Task Add_assertion_stores_the_parsed_type_and_operator()
    {
        var caseId = await NewCase(await NewSuite(), "c");
        // The lowercase type and the short operator "neq" are parsed into Header and NotEquals.
        var added = await Ok("add_assertion", new() { ["testCaseId"] = caseId, ["type"] = "header", ["operator"] = "neq", ["target"] = "X-A", ["expectedValue"] = "b" });
        Assert.Equal("Header", added.GetProperty("type").GetString());
        Assert.Equal("NotEquals", added.GetProperty("operator").GetString());
        // Two: NewCase's status assertion and this one.
        Assert.Equal(2, (await Case(caseId)).GetProperty("assertions").GetArrayLength());
    }

    [Fact]
    public async Task Update_assertion_changes_its_type()
    {
        var caseId = await NewCase(await NewSuite(), "c");
        // The first assertion is the status one NewCase added.
        var assertionId = (await Case(caseId)).GetProperty("assertions")[0].GetProperty("id").GetString();
        await Ok("update_assertion", new() { ["testCaseId"] = caseId, ["assertionId"] = assertionId, ["type"] = "body", ["operator"] = "contains", ["expectedValue"] = "pong" });
        Assert.Equal("Body", (await Case(caseId)).GetProperty("assertions")[0].GetProperty("type").GetString());
    }

    [Fact]
    public async Task Delete_assertion_removes_it()
    {
        var caseId = await NewCase(await NewSuite(), "c");
        var assertionId = (await Case(caseId)).GetProperty("assertions")[0].GetProperty("id").GetString();
        await Ok("delete_assertion", new() { ["testCaseId"] = caseId, ["assertionId"] = assertionId });
        Assert.Equal(0, (await Case(caseId)).GetProperty("assertions").GetArrayLength());
    }

    [Fact]
    public async Task Set_test_case_request_creates_then_replaces_the_request_and_its_headers()
    {
        var suiteId = await NewSuite();
        var caseId = (await Ok("create_test_case", new() { ["testSuiteId"] = suiteId, ["name"] = "bare" })).GetProperty("id").GetString()!;
        // The first call creates the request with header X-Old.
        await Ok("set_test_case_request", new() { ["testCaseId"] = caseId, ["method"] = "get", ["url"] = "/a", ["headers"] = """[{"name":"X-Old","value":"1"}]""" });
        // The second call replaces the request. Headers are replaced, not merged, so only X-Key
        // remains.
        var set = await Ok("set_test_case_request", new() { ["testCaseId"] = caseId, ["method"] = "post", ["url"] = "{{baseUrl}}/items", ["headers"] = """[{"name":"X-Key","value":"{{key}}"}]""" });
        Assert.Equal("X-Key", Assert.Single(set.GetProperty("headers").EnumerateArray()).GetProperty("name").GetString());
        var config = (await Case(caseId)).GetProperty("requestConfig");
        // The URL is stored with its placeholder and is resolved only during a run.
        Assert.Equal("{{baseUrl}}/items", config.GetProperty("url").GetString());
        Assert.Equal(1, config.GetProperty("headerCount").GetInt32());
    }

    [Fact]
    public async Task Run_test_case_resolves_the_url_against_the_environment_and_the_guard_refuses_loopback()
    {
        // Each test opens its own listener and stops it on disposal.
        using var target = new Target();
        var environmentId = await NewEnvironment(target);
        var caseId = await NewCase(await NewSuite(), "c");
        var run = await Ok("run_test_case", new() { ["testCaseId"] = caseId, ["environmentId"] = environmentId });
        Assert.Equal(target.BaseUrl + "/ping", run.GetProperty("resolvedUrl").GetString());
        Assert.False(run.GetProperty("passed").GetBoolean());
        Assert.Contains("internal network", run.GetProperty("error").GetString());
        // The guard refuses the loopback address before connecting, so the listener has nothing
        // queued.
        Assert.False(target.Reached);
    }

    [Fact]
    public async Task Run_test_case_in_debug_takes_the_debug_path_to_the_same_guard()
    {
        using var target = new Target();
        var environmentId = await NewEnvironment(target);
        var caseId = await NewCase(await NewSuite(), "c");
        // debug true takes another path through the run, which must reach the same guard.
        var run = await Ok("run_test_case", new() { ["testCaseId"] = caseId, ["environmentId"] = environmentId, ["debug"] = true });
        Assert.Equal(target.BaseUrl + "/ping", run.GetProperty("resolvedUrl").GetString());
        Assert.Contains("internal network", run.GetProperty("error").GetString());
        Assert.False(target.Reached);
    }

    [Fact]
    public async Task Run_test_suite_records_a_run_of_its_cases()
    {
        using var target = new Target();
        var (suiteId, run) = await RunSuite(target);
        Assert.False(run.GetProperty("allPassed").GetBoolean());
        // The run is recorded even though its only case failed.
        Assert.NotEqual(JsonValueKind.Null, run.GetProperty("testRunId").ValueKind);
        var result = Assert.Single(run.GetProperty("results").EnumerateArray());
        Assert.Contains("internal network", result.GetProperty("error").GetString());
        Assert.False(target.Reached);
    }

    [Fact]
    public async Task Get_test_run_reads_a_recorded_run()
    {
        using var target = new Target();
        var (suiteId, run) = await RunSuite(target);
        var read = await Ok("get_test_run", new() { ["testRunId"] = run.GetProperty("testRunId").GetString() });
        Assert.Equal(suiteId, read.GetProperty("testSuiteId").GetString());
        // One case, failed by the guard.
        Assert.Equal(1, read.GetProperty("totalCases").GetInt32());
        Assert.Equal(1, read.GetProperty("failedCases").GetInt32());
        Assert.Single(read.GetProperty("results").EnumerateArray());
    }

    [Fact]
    public async Task Get_test_results_lists_a_suites_runs()
    {
        using var target = new Target();
        var (suiteId, run) = await RunSuite(target);
        var history = await Ok("get_test_results", new() { ["testSuiteId"] = suiteId });
        // The suite is new, so this run is its only one.
        Assert.Equal(1, history.GetProperty("totalCount").GetInt32());
        Assert.Equal(run.GetProperty("testRunId").GetString(), history.GetProperty("items")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task Bad_arguments_are_refused_with_the_tools_message()
    {
        var caseId = await NewCase(await NewSuite(), "c");
        // An unknown type is refused, and the tool's message comes back in the error field.
        var (badType, isError) = await server.Call("add_assertion", new() { ["testCaseId"] = caseId, ["type"] = "size", ["operator"] = "equals" });
        Assert.True(isError);
        Assert.Contains("Invalid assertion type 'size'", badType.GetProperty("error").GetString());
        // A testSuiteId that is not a GUID is refused too.
        var (_, badId) = await server.Call("get_test_suite", new() { ["testSuiteId"] = "not-a-guid" });
        Assert.True(badId);
    }

    /// <summary>
    /// Fails the test on a tool error, with the tool name and reply in the message.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, tool + ": " + json);
        return json;
    }

    /// <summary>
    /// Eight hex characters of a fresh GUID keep suite names apart on the shared server.
    /// </summary>
    private async Task<string> NewSuite() =>
        (await Ok("create_test_suite", new() { ["name"] = "Suite " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;

    /// <summary>A runnable case: GET /ping (relative, so resolved against the base URL), one header, one status assertion.</summary>
    private async Task<string> NewCase(string suiteId, string name) =>
        (await Ok("create_test_case_with_request", new()
        {
            ["testSuiteId"] = suiteId, ["name"] = name, ["method"] = "get", ["url"] = "/ping", ["timeoutMs"] = 2000,
            ["headers"] = """[{"name":"Accept","value":"application/json"}]""",
            ["assertions"] = """[{"type":"status","operator":"equals","expectedValue":"200"}]""",
        })).GetProperty("id").GetString()!;

    /// <summary>
    /// Given a testCaseId, list_test_cases returns that one case under testCase.
    /// </summary>
    private async Task<JsonElement> Case(string caseId) =>
        (await Ok("list_test_cases", new() { ["testCaseId"] = caseId })).GetProperty("testCase");

    /// <summary>
    /// Given a testSuiteId, it returns the suite's cases under items, in order.
    /// </summary>
    private async Task<string[]> CaseIds(string suiteId) =>
        (await Ok("list_test_cases", new() { ["testSuiteId"] = suiteId }))
            .GetProperty("items").EnumerateArray().Select(c => c.GetProperty("id").GetString()!).ToArray();

    /// <summary>
    /// The port in the name keeps environments of different tests apart.
    /// </summary>
    private async Task<string> NewEnvironment(Target target) =>
        (await Ok("create_environment", new() { ["name"] = "Local " + target.Port, ["type"] = "custom", ["baseUrl"] = target.BaseUrl }))
            .GetProperty("id").GetString()!;

    /// <summary>
    /// Creates an environment for the target and a suite with one case, then runs the suite.
    /// </summary>
    private async Task<(string SuiteId, JsonElement Run)> RunSuite(Target target)
    {
        var environmentId = await NewEnvironment(target);
        var suiteId = await NewSuite();
        await NewCase(suiteId, "c");
        return (suiteId, await Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = environmentId }));
    }

    /// <summary>The target API: a listener on 127.0.0.1 that tells whether anything connected.</summary>
    private sealed class Target : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public Target() => _listener.Start();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>
        /// The listener never accepts, so any connection that got through would still be queued and
        /// Pending would be true.
        /// </summary>
        public bool Reached => _listener.Pending();
        /// <summary>
        /// Stop releases the port.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
