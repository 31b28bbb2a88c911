/*
 * Exposes test-suite and test-case operations as MCP server tools. Each static method gets the MCP
 * session from the server and the shared session store, calls RequireProjectContext, picks the
 * organization ID, converts string inputs such as GUIDs and JSON arrays, and sends MediatR
 * requests. Most tools send exactly one; get_test_suite may send up to three. The handler's result
 * is reshaped into an anonymous object and serialized with McpToolHelper.JsonOptions, and that
 * JSON string is what the client receives. The two read tools require tests:read and the seven
 * write tools require tests:write. The descriptions steer clients to create a suite, then a case,
 * set its request, add assertions and optionally link an endpoint.
 */
using System.ComponentModel;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.AddAssertion;
using Qualetro.Modules.Testing.Application.Commands.CreateTestCase;
using Qualetro.Modules.Testing.Application.Commands.CreateTestCaseWithDetails;
using Qualetro.Modules.Testing.Application.Commands.CreateTestSuite;
using Qualetro.Modules.Testing.Application.Commands.LinkEndpoint;
using Qualetro.Modules.Testing.Application.Commands.SetRequestConfig;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestCase;
using Qualetro.Modules.Testing.Application.Queries.GetSuiteExtractionVariables;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteById;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuites;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteStats;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Mcp.Tools;

[McpServerToolType]
public partial class TestingTools
{
    /// <summary>
    /// Returns one page of suites from the active project. The response echoes the effective skip
    /// and take next to totalCount so a client can page through the list, for example with skip 0,
    /// 50 and 100 when totalCount is 120.
    /// </summary>
    [McpServerTool(Name = "list_test_suites")]
    [Description("List all test suites in the active project with stats (test case count, auth mode). Requires project context (call set_context first).")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListTestSuites(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Number of suites to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of suites to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        // Every tool starts with this same preamble of session, project check and organization, so
        // a change to how context is resolved has to be repeated in each method.
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Runs before ProjectPublicId is read below with ! and .Value. If that ID were still null
        // at that point, .Value would throw InvalidOperationException instead of reaching the
        // query.
        session.RequireProjectContext();
        // A session-level organization takes precedence. Because ?? evaluates its right side
        // lazily, GetRequiredOrganizationId is only called when the session holds no organization.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Bounds the page size to 1..100 whatever the caller sends: take 0 becomes 1, take 500
        // becomes 100 and take 20 stays 20. skip is not adjusted.
        take = Math.Clamp(take, 1, 100);

        // The query receives the clamped take and the unchanged skip, and the response below
        // echoes these same two values.
        var result = await mediator.Send(
            new GetTestSuitesQuery(orgId, session.ProjectPublicId!.Value, skip, take), cancellationToken);

        // Suite DTO fields are copied into a new anonymous shape, so a field added to the DTO does
        // not appear in the tool output until it is also added here.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            items = result.Items.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                description = s.Description,
                tags = s.Tags,
                testCaseCount = s.TestCaseCount,
                authMode = s.AuthMode,
                createdAt = s.CreatedAt,
                modifiedAt = s.ModifiedAt
            }),
            totalCount = result.TotalCount,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Always loads the suite with its test cases. Each flag adds one more query, so up to three
    /// MediatR calls run, one after another.
    /// </summary>
    [McpServerTool(Name = "get_test_suite")]
    [Description("Get detailed information about a test suite including its test cases. Set includeStats for run history and pass rate, includeExtractionVariables for the variables the suite's cases extract and pass on to later cases. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetTestSuite(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite")] string testSuiteId,
        [Description("Also return run counts, pass rate and last run status. Defaults to false.")] bool includeStats = false,
        [Description("Also return the variables extracted by this suite's cases, with the case that defines each. Defaults to false.")] bool includeExtractionVariables = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // nameof passes the tool parameter's own name to ParseGuid, so renaming the parameter
        // keeps the two in step. If parsing throws, no query is sent.
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, nameof(testSuiteId));

        // Only the organization and the suite GUID are passed here. Unlike the list query, the
        // active project ID is not part of this query.
        var suite = await mediator.Send(
            new GetTestSuiteByIdQuery(orgId, suiteGuid), cancellationToken);

        // The stats query runs only when includeStats is true; otherwise stats stays null and the
        // stats property below is set to null. Its third argument is passed as null. If the suite
        // query above throws, neither optional query runs.
        TestSuiteStatsDto? stats = includeStats
            ? await mediator.Send(new GetTestSuiteStatsQuery(orgId, suiteGuid, null), cancellationToken)
            : null;

        // Same pattern for extraction variables: the query runs only when
        // includeExtractionVariables is true, otherwise the list stays null.
        IReadOnlyList<SuiteExtractionVariableDto>? extractionVariables = includeExtractionVariables
            ? await mediator.Send(new GetSuiteExtractionVariablesQuery(orgId, suiteGuid), cancellationToken)
            : null;

        // A case without a linked endpoint gets linkedEndpoint null. totalTestCases is the Count
        // of the same TestCases collection projected into testCases, so the two always agree.
        // extractionVariables uses ?. so it stays null when the flag was off, rather than becoming
        // an empty list.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            id = suite.Id,
            name = suite.Name,
            description = suite.Description,
            tags = suite.Tags,
            authMode = suite.AuthMode,
            authType = suite.AuthType,
            testCases = suite.TestCases.Select(tc => new
            {
                id = tc.Id,
                name = tc.Name,
                order = tc.Order,
                authMode = tc.AuthMode,
                linkedEndpoint = tc.LinkedEndpoint is not null ? new
                {
                    endpointId = tc.LinkedEndpoint.EndpointPublicId,
                    path = tc.LinkedEndpoint.Path,
                    method = tc.LinkedEndpoint.Method
                } : null,
                createdAt = tc.CreatedAt
            }),
            totalTestCases = suite.TestCases.Count,
            createdAt = suite.CreatedAt,
            modifiedAt = suite.ModifiedAt,
            stats = stats is null ? null : new
            {
                totalRuns = stats.TotalRuns,
                passedRuns = stats.PassedRuns,
                failedRuns = stats.FailedRuns,
                errorRuns = stats.ErrorRuns,
                passRatePercent = stats.PassRatePercent,
                averageDurationMs = stats.AverageDurationMs,
                lastRunAt = stats.LastRunAt,
                lastRunStatus = stats.LastRunStatus
            },
            extractionVariables = extractionVariables?.Select(v => new
            {
                variableName = v.VariableName,
                source = v.Source,
                jsonPath = v.JsonPath,
                headerName = v.HeaderName,
                definedByCaseOrder = v.DefinedByCaseOrder,
                definedByCaseName = v.DefinedByCaseName
            })
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a suite in the session's active project, passing the current user's ID with the
    /// command.
    /// </summary>
    [McpServerTool(Name = "create_test_suite")]
    [Description("Create a new test suite in the active project. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> CreateTestSuite(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Name of the test suite")] string name,
        [Description("Optional description of the test suite")] string? description = null,
        [Description("Comma-separated tags (e.g., 'smoke,regression,auth')")] string? tags = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // Every write tool here asks for the user ID; the two read tools only need the
        // organization.
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Splitting trims each piece and drops empty ones: " smoke, regression,,auth " gives
        // ["smoke","regression","auth"], and " , " gives an empty array. A null tags argument
        // stays null, so the command receives null rather than an empty array.
        var tagArray = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // description and tagArray may be null and are passed on as they are.
        var result = await mediator.Send(
            new CreateTestSuiteCommand(orgId, session.ProjectPublicId!.Value, name, description, tagArray, userId),
            cancellationToken);

        // All fields are read from result, so tags appear as the handler stored them, not as the
        // raw comma-separated input.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "created",
            id = result.Id,
            name = result.Name,
            description = result.Description,
            tags = result.Tags,
            createdAt = result.CreatedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a case that has only a name; request settings and assertions are added later by
    /// separate tools.
    /// </summary>
    [McpServerTool(Name = "create_test_case")]
    [Description("Create a new test case within a test suite. After creating, use add_assertion to add validations. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> CreateTestCase(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite")] string testSuiteId,
        [Description("Name of the test case")] string name,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, nameof(testSuiteId));

        var result = await mediator.Send(
            new CreateTestCaseCommand(orgId, suiteGuid, name, userId),
            cancellationToken);

        // order comes from result, so the caller learns where the handler placed the new case
        // within the suite.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "created",
            id = result.Id,
            name = result.Name,
            order = result.Order,
            createdAt = result.CreatedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// One-shot creation. Headers and assertions arrive as JSON strings and are parsed here before
    /// the single command is built, so if either parser throws, no command is sent and nothing is
    /// created.
    /// </summary>
    [McpServerTool(Name = "create_test_case_with_request")]
    [Description("Create a fully runnable test case in a single call: name + HTTP request config (method, URL, body, content-type, timeout, headers) plus optional inline assertions. This is the one-shot alternative to create_test_case + set_test_case_request + add_assertion. URL, body and header values may contain '{{VAR}}' references — the runner substitutes them from the environment at execution time. To bind the case to a spec endpoint for contract testing, call link_endpoint afterwards. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> CreateTestCaseWithRequest(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite")] string testSuiteId,
        [Description("Name of the test case")] string name,
        [Description("HTTP method: 'get', 'post', 'put', 'patch', 'delete', 'head', 'options'")] string method,
        [Description("Request URL (may contain '{{VAR}}' placeholders resolved from the environment)")] string url,
        [Description("Optional request body (may contain '{{VAR}}' placeholders)")] string? body = null,
        [Description("Optional Content-Type header (e.g., 'application/json')")] string? contentType = null,
        [Description("Optional request timeout in milliseconds")] int? timeoutMs = null,
        [Description("Optional JSON array of headers, e.g. [{\"name\":\"Authorization\",\"value\":\"Bearer {{token}}\",\"isEnabled\":true}]. 'isEnabled' defaults to true. Values may contain '{{VAR}}' references.")] string? headers = null,
        [Description("Optional JSON array of assertions, e.g. [{\"type\":\"status\",\"operator\":\"equals\",\"expectedValue\":\"200\"}]. Fields: 'type', 'operator' (required), 'target', 'expectedValue', 'isEnabled' (default true). See add_assertion for valid type/operator values.")] string? assertions = null,
        [Description("Optional JavaScript to run before the request (pre-request script)")] string? preRequestScript = null,
        [Description("Optional JavaScript to run after the response (post-response script)")] string? postResponseScript = null,
        [Description("Whether to follow HTTP redirects (default true)")] bool followRedirects = true,
        [Description("Whether to verify TLS/SSL certificates (default true)")] bool verifySsl = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, nameof(testSuiteId));

        // The response counts the assertion list directly but reaches the header list through ?.,
        // so ParseAssertionInputs must return a non-null list for the response to be built.
        var headerInputs = ParseHeaderInputs(headers);
        var assertionInputs = ParseAssertionInputs(assertions);

        // The arguments are positional and must line up with the command's constructor. After the
        // two parsed lists comes a null, then userId, followRedirects and verifySsl, then a final
        // null. The handler returns only the new case's public ID.
        var testCasePublicId = await mediator.Send(
            new CreateTestCaseWithDetailsCommand(
                orgId, suiteGuid, name, method, url, body, contentType, timeoutMs,
                preRequestScript, postResponseScript, headerInputs,
                assertionInputs, null, userId, followRedirects, verifySsl, null),
            cancellationToken);

        // name echoes the caller's input, not a stored value, and the counts come from the parsed
        // inputs. For example, two assertions give assertions 2, and headers falls back to 0
        // whenever the parsed header list is null.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "created",
            id = testCasePublicId,
            name,
            assertions = assertionInputs.Count,
            headers = headerInputs?.Count ?? 0
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Only renames a case. The last three command arguments are passed as null, and userId is sent
    /// with the change.
    /// </summary>
    [McpServerTool(Name = "update_test_case")]
    [Description("Update the name of an existing test case. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> UpdateTestCase(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("New name for the test case")] string name,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));

        // result carries the saved name and the new modifiedAt, which the response returns.
        var result = await mediator.Send(
            new UpdateTestCaseCommand(orgId, caseGuid, name, userId, null, null, null),
            cancellationToken);

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "updated",
            id = result.Id,
            name = result.Name,
            modifiedAt = result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Adds one assertion. The free-text type and operator arguments are turned into typed values
    /// before the command is built.
    /// </summary>
    [McpServerTool(Name = "add_assertion")]
    [Description("Add an assertion (validation rule) to a test case. Assertions validate the HTTP response when the test is executed. Types: status (HTTP status code), body (response body content), header (response header value), latency (response time in ms), jsonPath (JSON path value), schemaValidation (validate against schema). Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> AddAssertion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("Assertion type: 'status', 'body', 'header', 'latency', 'jsonPath', 'schemaValidation'")] string type,
        [Description("Comparison operator: 'equals', 'notEquals', 'contains', 'notContains', 'regex', 'exists', 'lessThan', 'greaterThan', 'lessThanOrEqual', 'greaterThanOrEqual'")] string @operator,
        [Description("Target field (e.g., header name for 'header' type, JSON path expression for 'jsonPath' type). Not needed for 'status' or 'body' types.")] string? target = null,
        [Description("Expected value to compare against (e.g., '200' for status code, 'application/json' for header)")] string? expectedValue = null,
        [Description("Whether the assertion is enabled (default true)")] bool isEnabled = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));

        // Both conversions run before mediator.Send, so if either throws on an unknown word,
        // nothing is written. The parameter is spelled @operator because operator is a C# keyword;
        // the @ is not part of the name.
        var assertionType = ParseAssertionType(type);
        var assertionOperator = ParseAssertionOperator(@operator);

        var result = await mediator.Send(
            new AddAssertionCommand(orgId, caseGuid, assertionType, assertionOperator, target, expectedValue, isEnabled, userId),
            cancellationToken);

        // @operator in the anonymous type produces a JSON property named "operator". All fields
        // come from the saved assertion in result, not from the raw arguments.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "created",
            id = result.Id,
            type = result.Type,
            @operator = result.Operator,
            target = result.Target,
            expectedValue = result.ExpectedValue,
            isEnabled = result.IsEnabled
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Replaces the whole request configuration of an existing case. It takes the same header JSON
    /// format and parser as create_test_case_with_request but accepts no assertions.
    /// </summary>
    [McpServerTool(Name = "set_test_case_request")]
    [Description("Set (create or replace) the HTTP request configuration of a test case: method, URL, body, content-type, timeout, headers and optional pre-/post-scripts. This is what makes a test case actually runnable. URL, body and header values may contain '{{VAR}}' references — the runner substitutes them from the environment at execution time. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> SetTestCaseRequest(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("HTTP method: 'get', 'post', 'put', 'patch', 'delete', 'head', 'options'")] string method,
        [Description("Request URL (may contain '{{VAR}}' placeholders resolved from the environment)")] string url,
        [Description("Optional request body (may contain '{{VAR}}' placeholders)")] string? body = null,
        [Description("Optional Content-Type header (e.g., 'application/json')")] string? contentType = null,
        [Description("Optional request timeout in milliseconds")] int? timeoutMs = null,
        [Description("Optional JSON array of headers, e.g. [{\"name\":\"Authorization\",\"value\":\"Bearer {{token}}\",\"isEnabled\":true}]. 'isEnabled' defaults to true. Values may contain '{{VAR}}' references.")] string? headers = null,
        [Description("Optional JavaScript to run before the request (pre-request script)")] string? preRequestScript = null,
        [Description("Optional JavaScript to run after the response (post-response script)")] string? postResponseScript = null,
        [Description("Whether to follow HTTP redirects (default true)")] bool followRedirects = true,
        [Description("Whether to verify TLS/SSL certificates (default true)")] bool verifySsl = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));

        // Headers are parsed before the command is built, so if the parser throws on the JSON, the
        // existing configuration is not touched.
        var headerInputs = ParseHeaderInputs(headers);

        // The final argument is passed as null. If the caller omits followRedirects or verifySsl,
        // that flag is sent as true, not left at its earlier stored value.
        var result = await mediator.Send(
            new SetRequestConfigCommand(
                orgId, caseGuid, method, url, body, contentType, timeoutMs,
                preRequestScript, postResponseScript, headerInputs, userId,
                followRedirects, verifySsl, null),
            cancellationToken);

        // Each stored header's Key field is returned as "name", the same field name callers use in
        // the headers JSON. Stored headers also carry an id and an order, taken from result.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "configured",
            id = result.Id,
            method = result.Method,
            url = result.Url,
            body = result.Body,
            contentType = result.ContentType,
            timeoutMs = result.TimeoutMs,
            followRedirects = result.FollowRedirects,
            verifySsl = result.VerifySsl,
            preRequestScript = result.PreRequestScript,
            postResponseScript = result.PostResponseScript,
            headers = result.Headers.Select(h => new
            {
                id = h.Id,
                name = h.Key,
                value = h.Value,
                isEnabled = h.IsEnabled,
                order = h.Order
            }),
            createdAt = result.CreatedAt,
            modifiedAt = result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Binds a case to a spec endpoint. The command's result is discarded, and the response is
    /// built only from the parsed IDs.
    /// </summary>
    [McpServerTool(Name = "link_endpoint")]
    [Description("Link a test case to a spec endpoint for contract testing. Once linked, sync_test_from_spec can synchronize the test case's request config with the endpoint, and schema-drift checks apply. Linking auto-adds a schemaValidation assertion if none exists. The endpoint must belong to the same project as the test case. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> LinkEndpoint(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("Public ID (GUID) of the spec endpoint to link")] string endpointId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));
        // Both IDs are parsed before anything is sent, so a malformed endpoint ID stops the call
        // even when the test case ID is valid.
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));

        await mediator.Send(
            new LinkEndpointCommand(orgId, caseGuid, endpointGuid, userId),
            cancellationToken);

        // Echoes the parsed GUID values rather than the raw input strings, so the IDs appear in
        // the serializer's standard GUID form. The message points the client to
        // sync_test_from_spec as the next step.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status = "linked",
            testCaseId = caseGuid,
            endpointId = endpointGuid,
            message = "Test case linked to spec endpoint. Use sync_test_from_spec to sync the request config."
        }, McpToolHelper.JsonOptions);
    }
}
