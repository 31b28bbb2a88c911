/*
 * Defines two MCP prompts for the testing workflow. Each one resolves the caller's session and
 * organization, fetches data through MediatR, and serializes it to JSON with the shared options.
 * It then embeds that JSON in a single user ChatMessage telling the model which tools to call.
 * generate_tests loads a spec's endpoints and picks a basic or thorough checklist.
 * analyze_test_failures loads one test run and asks for a diagnosis and fixes.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Queries.GetTestRunById;
using ModelContextProtocol.Server;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class TestingPrompts
{
    /// <summary>
    /// Builds the prompt from the endpoint list of one spec within the session's project. The
    /// coverage argument only switches the wording of the requirement list; it does not change
    /// which endpoints are included.
    /// </summary>
    [McpServerPrompt(Name = "generate_tests"), Description("Generate test cases for all endpoints in an API specification. Loads the endpoint list and creates a comprehensive test suite with assertions.")]
    public static async Task<IEnumerable<ChatMessage>> GenerateTests(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to generate tests for")] string specId,
        [Description("Coverage level: 'basic' (happy path only) or 'thorough' (includes edge cases, error scenarios)")] string coverage = "basic",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Called before ProjectPublicId is read below, where its value is taken with the
        // null-forgiving operator.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // An organization stored on the session wins; the current user's organization is only
        // asked for when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        var endpoints = await mediator.Send(
            new GetEndpointsQuery(orgId, session.ProjectPublicId!.Value, specGuid, null, userId, null),
            cancellationToken);

        // Only the word thorough, in any letter case, selects the thorough list. "Thorough" gives
        // thorough, while "full" or a typo silently falls back to basic.
        var isThorough = coverage.Equals("thorough", StringComparison.OrdinalIgnoreCase);
        // Each endpoint is cut down to ID, method, path and summary, so the prompt carries a
        // compact list rather than whole endpoint records.
        var endpointSummary = JsonSerializer.Serialize(
            endpoints.Items.Select(e => new { e.Id, e.Method, e.Path, e.Summary }),
            McpToolHelper.JsonOptions);

        // The $$ raw string makes double braces interpolate while single braces stay literal text.
        // The nested conditional picks one of two inner raw strings for the requirements block.
        return
        [
            new ChatMessage(
                ChatRole.User,
                $$"""
                Generate {{(isThorough ? "thorough" : "basic")}} test cases for all endpoints in this specification.

                Endpoints ({{endpoints.Items.Count}} total):
                {{endpointSummary}}

                Steps:
                1. Use `create_test_suite` to create a test suite for this spec
                2. For each endpoint, use `create_test_case` to create test cases
                3. Use `add_assertion` to add assertions for each test case

                {{(isThorough ? """
                Thorough Coverage Requirements:
                - **Happy Path**: Valid request with expected 2xx response
                - **Validation Errors**: Missing required fields → 400
                - **Not Found**: Invalid IDs → 404
                - **Authentication**: Missing/invalid auth → 401
                - **Authorization**: Insufficient permissions → 403
                - **Response Schema**: Validate response body structure
                - **Response Time**: Assert reasonable response times (<2000ms)
                - **Edge Cases**: Empty lists, max pagination, special characters
                """ : """
                Basic Coverage Requirements:
                - **Happy Path**: Valid request with expected 2xx response
                - **Status Code**: Assert correct response status
                - **Response Body**: Validate key fields in response
                """)}}

                For each test case, add these assertion types as appropriate:
                - `status` — Expected HTTP status code
                - `jsonPath` — JSON path expression to validate response fields
                - `latency` — Maximum acceptable response time in ms
                - `header` — Required response headers
                """)
        ];
    }

    /// <summary>
    /// Unlike generate_tests, this reads no project context and no user ID; the run is looked up by
    /// organization and run ID alone.
    /// </summary>
    [McpServerPrompt(Name = "analyze_test_failures"), Description("Analyze failed test cases from a test run and suggest fixes. Loads the test run results and provides diagnosis for each failure.")]
    public static async Task<IEnumerable<ChatMessage>> AnalyzeTestFailures(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test run to analyze")] string testRunId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var runGuid = McpToolHelper.ParseGuid(testRunId, nameof(testRunId));

        var testRun = await mediator.Send(
            new GetTestRunByIdQuery(orgId, runGuid),
            cancellationToken);

        // The whole run is serialized, passed and failed cases alike, and the prompt leaves it to
        // the model to pick out the failures.
        var runJson = JsonSerializer.Serialize(testRun, McpToolHelper.JsonOptions);

        return
        [
            new ChatMessage(
                ChatRole.User,
                $$"""
                Analyze the failures in this test run and suggest fixes.

                Test Run Results:
                {{runJson}}

                For each failed test case:
                1. **Identify the root cause**: Is it a test issue or an API issue?
                2. **Compare expected vs actual**: What was expected and what was received?
                3. **Suggest fix**: Should the test be updated, or does the API need changes?
                4. **Apply fix**: Use `set_test_case_request` and `update_assertion` to fix test issues, or use API design tools to fix spec issues

                Common failure patterns to check:
                - Status code mismatch (API behavior changed)
                - Response schema changed (fields added/removed/renamed)
                - Timeout issues (slow endpoint)
                - Authentication/authorization problems
                - Environment-specific issues (wrong base URL, missing variables)
                """)
        ];
    }
}
