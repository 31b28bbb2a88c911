/*
 * Exposes MCP tools that unlink a test case from its endpoint, run suites and single cases, read
 * test-run history, list scenarios and create scenarios with optional inline steps. Every tool
 * takes the same path: look up the session, require project context, resolve the organization,
 * parse GUID arguments, send one or more MediatR requests, then project the result into an
 * anonymous object serialized with the shared JSON options. The organization always comes from the
 * session first and from the current user only when the session has none. Where a project id is
 * needed it is read from the session with `!`, which relies on the preceding project-context
 * check. Scenario creation is the only tool that sends several requests in a row: it creates the
 * scenario, adds each step, then queries the scenario again.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.AddScenarioStep;
using Qualetro.Modules.Testing.Application.Commands.AddWaitStep;
using Qualetro.Modules.Testing.Application.Commands.CreateTestScenario;
using Qualetro.Modules.Testing.Application.Commands.DebugTestCase;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestCase;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestSuite;
using Qualetro.Modules.Testing.Application.Commands.UnlinkEndpoint;
using Qualetro.Modules.Testing.Application.Queries.GetTestRunById;
using Qualetro.Modules.Testing.Application.Queries.GetTestRunsByTestSuite;
using Qualetro.Modules.Testing.Application.Queries.GetTestScenarioById;
using Qualetro.Modules.Testing.Application.Queries.GetTestScenarios;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Mcp.Tools;

public partial class TestingTools
{
    /// <summary>
    /// Only the test case's endpoint binding is removed. The response echoes the parsed Guid rather
    /// than the raw string, so an uppercase or braced input comes back in the serializer's standard
    /// lowercase form.
    /// </summary>
    [McpServerTool(Name = "unlink_endpoint"), Description("Remove the link between a test case and its spec endpoint. The request config is left unchanged; only the endpoint binding (and thus contract-testing/drift tracking) is removed. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:write" })]
    public static async Task<string> UnlinkEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        CancellationToken cancellationToken = default)
    {
        // The project-context check runs before any parsing or dispatch. A session with no active
        // project therefore fails here, even though this command is not given a project id.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        // The session's organization takes precedence, and the current user is consulted only when
        // the session carries none. The other tools resolve it the same way.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The second argument is the parameter name passed to the helper alongside the value being
        // parsed.
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");

        // Nothing is returned from the command; success is reported only by reaching the
        // serialization below.
        await mediator.Send(
            new UnlinkEndpointCommand(organizationId, caseGuid, userId),
            cancellationToken);

        return JsonSerializer.Serialize(new { status = "unlinked", testCaseId = caseGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Runs a whole suite through ExecuteTestSuiteCommand and flattens the per-case results,
    /// including assertion details, into the JSON response.
    /// </summary>
    [McpServerTool(Name = "run_test_suite"), Description("Execute all test cases in a test suite. Optionally run against a specific environment and configure iterations, parallelism and error behavior. Returns execution results including pass/fail status, response details and assertion results per test case. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:execute" })]
    public static async Task<string> RunTestSuite(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite to execute")] string testSuiteId,
        [Description("Public ID (GUID) of the environment to run against (optional — uses environment variables for URL resolution)")] string? environmentId = null,
        [Description("Persist results as a test run record (default true)")] bool persistResults = true,
        [Description("Number of iterations to run (default 1)")] int iterations = 1,
        [Description("Delay in milliseconds between iterations (default 0)")] int delayMs = 0,
        [Description("Number of parallel threads (default 1, >1 enables performance testing)")] int threads = 1,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The suite id is required, while the environment is optional.
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, "testSuiteId");
        // An omitted environmentId becomes a null Guid? and is not parsed at all. A supplied value
        // must parse as a GUID, even an empty string.
        var envGuid = environmentId is null
            ? (Guid?)null
            : McpToolHelper.ParseGuid(environmentId, "environmentId");

        // Out-of-range inputs are raised to the minimum rather than rejected. iterations 0 becomes
        // 1, delayMs -50 becomes 0 and threads 0 becomes 1. Error behaviour is always Ignore
        // from this tool, so a failing case does not stop the suite.
        var command = new ExecuteTestSuiteCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            suiteGuid,
            envGuid,
            userId,
            persistResults,
            Math.Max(1, iterations),
            Math.Max(0, delayMs),
            OnErrorBehavior.Ignore,
            null,
            Math.Max(1, threads));

        // The project id passed in the command comes from the session, which RequireProjectContext
        // above has ensured is set.
        var result = await mediator.Send(command, cancellationToken);

        // TestRunPublicId is exposed as testRunId, the value get_test_run expects. The Select
        // projections are lazy, so result.Results is only enumerated when the serializer walks the
        // object at the return.
        var response = new
        {
            result.AllPassed,
            result.TotalElapsedMs,
            testRunId = result.TestRunPublicId,
            result.Iterations,
            result.Threads,
            results = result.Results.Select(r => new
            {
                r.TestCaseId,
                r.TestCaseName,
                r.Passed,
                r.StatusCode,
                r.StatusText,
                r.ElapsedMilliseconds,
                r.Error,
                assertionResults = r.AssertionResults?.Select(a => new
                {
                    a.Type,
                    a.Operator,
                    a.Target,
                    a.ExpectedValue,
                    a.ActualValue,
                    a.Passed,
                    a.ErrorMessage
                })
            })
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Runs one test case through either the debug or the normal execution command and returns the
    /// full response, assertions and extracted variables.
    /// </summary>
    [McpServerTool(Name = "run_test_case"), Description("Execute a single test case. Optionally run against a specific environment. Returns the HTTP response, assertion results and extracted variables. Set debug to run it through the debug path instead, which does not record a test run — use that while iterating on a case so the run history stays meaningful. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:execute" })]
    public static async Task<string> RunTestCase(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case to execute")] string testCaseId,
        [Description("Public ID (GUID) of the environment to run against (optional)")] string? environmentId = null,
        [Description("Run without recording a test run. Defaults to false.")] bool debug = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The case id is parsed before the environment id, so a bad testCaseId is reported even
        // when environmentId is also invalid.
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");
        var envGuid = environmentId is null
            ? (Guid?)null
            : McpToolHelper.ParseGuid(environmentId, "environmentId");

        // Both branches must produce the same result type for the conditional expression to
        // compile. That is why the projection below works unchanged for debug and recorded runs.
        // Only one of the two commands is sent per call.
        var result = debug
            ? await mediator.Send(
                new DebugTestCaseCommand(organizationId, session.ProjectPublicId!.Value, caseGuid, envGuid, userId),
                cancellationToken)
            : await mediator.Send(
                new ExecuteTestCaseCommand(organizationId, session.ProjectPublicId!.Value, caseGuid, envGuid, userId),
                cancellationToken);

        // Unlike the suite tool, this response passes through the raw Body and Headers along with
        // the resolved URL and method. ExtractedVariables is forwarded unprojected.
        var response = new
        {
            result.Passed,
            result.StatusCode,
            result.StatusText,
            result.ElapsedMilliseconds,
            result.ResolvedUrl,
            result.ResolvedMethod,
            result.Error,
            result.Body,
            result.Headers,
            assertionResults = result.AssertionResults?.Select(a => new
            {
                a.Type,
                a.Operator,
                a.Target,
                a.ExpectedValue,
                a.ActualValue,
                a.Passed,
                a.ErrorMessage
            }),
            extractedVariables = result.ExtractedVariables
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one stored test run by its public id and reports its totals plus a per-case summary
    /// without assertion details.
    /// </summary>
    [McpServerTool(Name = "get_test_run"), Description("Get the results of a specific test run including status, timing and per-case results. Use the testRunId returned by run_test_suite. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:read" })]
    public static async Task<string> GetTestRun(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test run")] string testRunId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // No user id is resolved here. The query is scoped only by organization and run id, and
        // the active project is checked but not passed on.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var runGuid = McpToolHelper.ParseGuid(testRunId, "testRunId");

        var result = await mediator.Send(new GetTestRunByIdQuery(organizationId, runGuid), cancellationToken);

        // Per-case entries carry Order and ElapsedMs from the stored run, where the live execution
        // response has no order and uses ElapsedMilliseconds.
        var response = new
        {
            result.Id,
            result.TestSuiteId,
            result.TestSuiteName,
            result.Status,
            result.StartedAt,
            result.CompletedAt,
            result.DurationMs,
            result.TotalCases,
            result.PassedCases,
            result.FailedCases,
            results = result.Results.Select(r => new
            {
                r.Id,
                r.TestCaseId,
                r.TestCaseName,
                r.Order,
                r.Passed,
                r.StatusCode,
                r.StatusText,
                r.ElapsedMs,
                r.Error
            })
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Pages through the recorded runs of one suite and returns summaries together with the total
    /// count and the effective paging values.
    /// </summary>
    [McpServerTool(Name = "get_test_results"), Description("Get the test run history for a test suite. Shows past executions with their status and pass/fail counts. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:read" })]
    public static async Task<string> GetTestResults(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite")] string testSuiteId,
        [Description("Number of runs to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of runs to return (default 20, max 100)")] int take = 20,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, "testSuiteId");

        // The page size is forced into 1..100, so take 0 becomes 1 and take 500 becomes 100. skip
        // is forwarded exactly as given.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(
            new GetTestRunsByTestSuiteQuery(organizationId, suiteGuid, skip, take),
            cancellationToken);

        // The response echoes skip and the clamped take, so a caller that asked for 500 sees take
        // 100 and can page correctly from that.
        var response = new
        {
            items = result.Items.Select(r => new
            {
                r.Id,
                r.TestSuiteId,
                r.TestSuiteName,
                r.Status,
                r.StartedAt,
                r.CompletedAt,
                r.DurationMs,
                r.TotalCases,
                r.PassedCases,
                r.FailedCases
            }),
            result.TotalCount,
            skip,
            take
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lists scenarios of the session's active project one page at a time, returning step counts
    /// rather than the steps themselves.
    /// </summary>
    [McpServerTool(Name = "list_scenarios"), Description("List all test scenarios in the active project. Scenarios are multi-step workflows that chain test cases with variable passing and conditional execution. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:read" })]
    public static async Task<string> ListScenarios(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Number of scenarios to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of scenarios to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Same clamping as the run history, but with a default of 50: take -1 becomes 1 and take
        // 250 becomes 100.
        take = Math.Clamp(take, 1, 100);

        // Unlike the run-history query, this one is scoped by the session's project as well as the
        // organization.
        var result = await mediator.Send(
            new GetTestScenariosQuery(organizationId, session.ProjectPublicId!.Value, skip, take),
            cancellationToken);

        var response = new
        {
            items = result.Items.Select(s => new
            {
                s.Id,
                s.Name,
                s.Description,
                s.Tags,
                s.StepCount,
                s.CreatedAt,
                s.ModifiedAt
            }),
            result.TotalCount,
            skip,
            take
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a scenario and then optionally appends test-case and wait steps parsed from a JSON
    /// array, returning the scenario with its stored steps.
    /// </summary>
    [McpServerTool(Name = "create_scenario"), Description("Create a new test scenario (multi-step workflow) in the active project. Optionally add steps inline via the 'steps' parameter. Each step is either a test case reference or a wait step. Variables extracted from earlier steps are available to later steps. Requires project context.")]
    [RequireMcpPermission(new[] { "tests:write" })]
    public static async Task<string> CreateScenario(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Name of the scenario")] string name,
        [Description("Optional description of the scenario")] string? description = null,
        [Description("Comma-separated tags (e.g., 'smoke,integration,e2e')")] string? tags = null,
        [Description("Optional JSON array of steps to add inline. Each step is either {\"testCaseId\":\"<guid>\"} for a test case step or {\"waitDurationMs\":1000} for a wait step. Optional fields per step: \"condition\" (JSON condition expression), \"isEnabled\" (bool, default true).")] string? steps = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Tags are split on commas with empty and whitespace-only entries dropped, so "smoke, ,e2e
        // " gives ["smoke","e2e"]. A null tags argument passes a null list.
        var tagList = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The scenario is created before the steps are parsed. Any later error in steps leaves the
        // scenario, and any steps already added, in place.
        var scenario = await mediator.Send(
            new CreateTestScenarioCommand(organizationId, session.ProjectPublicId!.Value, name, description, tagList, userId),
            cancellationToken);

        // Counts successfully sent step commands. It decides below whether the scenario is read
        // again.
        var stepsAdded = 0;

        // A null, empty or whitespace-only steps value is treated as no steps at all.
        if (!string.IsNullOrWhiteSpace(steps))
        {
            JsonElement stepsArray;
            // Only JsonException is wrapped here. The McpContextException for a non-array value is
            // a different type and propagates unchanged.
            try
            {
                stepsArray = JsonSerializer.Deserialize<JsonElement>(steps);
                if (stepsArray.ValueKind != JsonValueKind.Array)
                {
                    throw new McpContextException("The 'steps' parameter must be a JSON array.");
                }
            }
            catch (JsonException ex)
            {
                throw new McpContextException($"Invalid JSON in 'steps' parameter: {ex.Message}");
            }

            // Steps are sent one request at a time in array order. Each one is awaited before the
            // next is read, so a failure stops the loop at that element.
            foreach (var stepElement in stepsArray.EnumerateArray())
            {
                // condition must be a JSON string or null. GetString throws
                // InvalidOperationException for an object or number, so a condition expression has
                // to be passed as an encoded string.
                var condition = stepElement.TryGetProperty("condition", out var condProp) ? condProp.GetString() : null;
                // A missing isEnabled means enabled. A present one must be a JSON true or false,
                // since GetBoolean throws for other kinds such as "true" as a string.
                var isEnabled = !stepElement.TryGetProperty("isEnabled", out var enabledProp) || enabledProp.GetBoolean();

                // testCaseId is checked first. An element carrying both testCaseId and
                // waitDurationMs becomes a test-case step, and the wait value is ignored.
                if (stepElement.TryGetProperty("testCaseId", out var tcProp))
                {
                    // The name "steps[].testCaseId" is what the helper receives, which identifies
                    // the step field rather than a top-level parameter.
                    var caseGuid = McpToolHelper.ParseGuid(tcProp.GetString()!, "steps[].testCaseId");
                    await mediator.Send(
                        new AddScenarioStepCommand(organizationId, scenario.Id, caseGuid, isEnabled, condition, userId),
                        cancellationToken);
                    stepsAdded++;
                }
                else if (stepElement.TryGetProperty("waitDurationMs", out var waitProp))
                {
                    // waitDurationMs must be a JSON number that fits in an int. For example 1000
                    // works, while 1.5 or "1000" makes GetInt32 throw.
                    var durationMs = waitProp.GetInt32();
                    await mediator.Send(
                        new AddWaitStepCommand(organizationId, scenario.Id, durationMs, isEnabled, condition, userId),
                        cancellationToken);
                    stepsAdded++;
                }
                else
                {
                    // An element with neither key stops the loop. Steps from earlier elements have
                    // already been added to the scenario.
                    throw new McpContextException("Each step must have either 'testCaseId' (GUID) or 'waitDurationMs' (int).");
                }
            }
        }

        // The scenario is read again only when steps were added, so the response shows their
        // stored Id, Order and type. A steps value of "[]" adds nothing and falls through to the
        // simple response.
        if (stepsAdded > 0)
        {
            var updatedScenario = await mediator.Send(
                new GetTestScenarioByIdQuery(organizationId, scenario.Id),
                cancellationToken);

            // stepsAdded counts only this call's additions, while the steps list reflects
            // everything the query returns for the scenario.
            var response = new
            {
                status = "created",
                updatedScenario.Id,
                updatedScenario.Name,
                updatedScenario.Description,
                updatedScenario.Tags,
                steps = updatedScenario.Steps.Select(s => new
                {
                    s.Id,
                    s.Order,
                    s.StepType,
                    s.TestCaseId,
                    s.TestCaseName,
                    s.WaitDurationMs,
                    s.IsEnabled,
                    s.ConditionJson
                }),
                stepsAdded
            };

            return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
        }

        // Built from the creation result alone. It returns an empty steps array and a zero count,
        // keeping the same shape as the response with steps.
        var simpleResponse = new
        {
            status = "created",
            scenario.Id,
            scenario.Name,
            scenario.Description,
            scenario.Tags,
            steps = Array.Empty<object>(),
            stepsAdded = 0
        };

        return JsonSerializer.Serialize(simpleResponse, McpToolHelper.JsonOptions);
    }
}
