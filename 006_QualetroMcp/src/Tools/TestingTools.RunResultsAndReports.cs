/*
 * Exposes MCP tools that read and manage test-run data: a test case's linked endpoint contract,
 * single results, scenario runs, run exports, live run progress, bulk run deletion, share links
 * and cached OAuth 2.0 tokens. Each tool follows the same path. It resolves the MCP session from
 * the server and session store and calls RequireProjectContext. It takes the organization from the
 * session, falling back to the current user. It parses its Guid arguments through McpToolHelper,
 * sends one MediatR query or command, and serializes an anonymous object with
 * McpToolHelper.JsonOptions. The two manage_ tools pick a command from a lower-cased action
 * string. The tests:write tools also pass the current user's id into their commands.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Mcp.Tools;

public partial class TestingTools
{
    /// <summary>
    /// Returns the contract of the spec endpoint a test case is linked to. When the query yields
    /// null, the tool returns a not_linked status object instead of a contract, so a caller can
    /// tell an unlinked case from a linked one without any exception being involved.
    /// </summary>
    [McpServerTool(Name = "get_linked_endpoint_contract")]
    [Description("Get the request contract of the spec endpoint a test case is linked to: header parameters, " +
                 "request body schema and example, and the response schemas per status code. This is what the " +
                 "case is expected to send and receive — use it to write assertions that match the contract " +
                 "instead of guessing. Returns null when the case is not linked. " +
                 "Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetLinkedEndpointContract(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test case")] string testCaseId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // The session's organization id takes priority; only when it is null is the current user's
        // required organization id used. The same two-step lookup appears in every tool here.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var caseId = McpToolHelper.ParseGuid(testCaseId, "testCaseId");
        var contract = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.GetLinkedEndpointRequestContract
                .GetLinkedEndpointRequestContractQuery(organizationId, caseId), cancellationToken);

        // A null contract means the case has no linked endpoint, and the message points the caller
        // at link_endpoint. Contract properties are only read past this branch.
        if (contract is null)
            return JsonSerializer.Serialize(new
            {
                status = "not_linked",
                message = "This test case is not linked to a spec endpoint. Use 'link_endpoint' first."
            }, McpToolHelper.JsonOptions);

        // Header parameters and the request-body fields are copied from the contract as they are.
        // Each response schema is flattened to its status code, schema JSON and schema id. The
        // component schemas travel as a separate field beside them.
        return JsonSerializer.Serialize(new
        {
            headerParameters = contract.HeaderParameters,
            hasRequestBody = contract.HasRequestBody,
            requestBodyRequired = contract.RequestBodyRequired,
            requestBodyContentType = contract.RequestBodyContentType,
            requestBodySchemaJson = contract.RequestBodySchemaJson,
            requestBodyExample = contract.RequestBodyExample,
            responseSchemas = contract.ResponseSchemas.Select(r => new
            {
                statusCode = r.StatusCode,
                schemaJson = r.SchemaJson,
                schemaId = r.SchemaId
            }),
            componentSchemasJson = contract.ComponentSchemasJson
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Wraps a status string and a header id into a two-field JSON object using the shared
    /// serializer options.
    /// </summary>
    private static string SerializeHeaderAction(string status, Guid headerId) =>
        JsonSerializer.Serialize(new { status, headerId }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Loads one test result by its public id and returns it whole: timing, status, error, raw
    /// response headers and body, assertion outcomes, extracted variables, and both scripts' output
    /// and error text. The organization id goes into the query alongside the parsed result id.
    /// </summary>
    [McpServerTool(Name = "get_test_result")]
    [Description(
        "Get one test case's result inside a run: status code, timing, the response body and headers, every " +
        "assertion outcome, extracted variables and any script output. This is the read to make when a run " +
        "failed and you need to know why. Get the id from get_test_results. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetTestResult(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test result")] string testResultId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var result = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.GetTestResultById.GetTestResultByIdQuery(
                organizationId, McpToolHelper.ParseGuid(testResultId, "testResultId")), cancellationToken);

        // Members projected as result.X take their property names as JSON keys, subject to the
        // naming policy in JsonOptions. The remaining members are given explicit camelCase names.
        return JsonSerializer.Serialize(new
        {
            result.Id,
            result.TestCaseId,
            result.TestCaseName,
            result.Passed,
            result.StatusCode,
            result.StatusText,
            result.ElapsedMs,
            result.Error,
            responseHeaders = result.ResponseHeaders,
            responseBody = result.ResponseBody,
            assertionResults = result.AssertionResults,
            extractedVariables = result.ExtractedVariables,
            preRequestScriptOutput = result.PreRequestScriptOutput,
            preRequestScriptError = result.PreRequestScriptError,
            postResponseScriptOutput = result.PostResponseScriptOutput,
            postResponseScriptError = result.PostResponseScriptError
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Works in two modes. With runId it returns that one run with its step results, and
    /// scenarioId, skip and take are ignored. Otherwise it returns a page of the scenario's runs
    /// with counts only and no step results.
    /// </summary>
    [McpServerTool(Name = "list_scenario_runs")]
    [Description("List the runs of a scenario with pass/fail counts per run. Pass runId to get one run with " +
                 "its per-step results instead — scenarioId is then not needed. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListScenarioRuns(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the scenario. Required unless runId is given.")]
        string? scenarioId = null,
        [Description("Public Id (Guid) of a single run. When given, returns that run with its step results.")]
        string? runId = null,
        [Description("Number of runs to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of runs to return (default 20, max 100)")] int take = 20,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // runId is tested first, so when both ids are supplied the scenario listing is never
        // reached.
        if (runId is not null)
        {
            var run = await mediator.Send(
                new Qualetro.Modules.Testing.Application.Queries.GetTestScenarioRunById
                    .GetTestScenarioRunByIdQuery(organizationId, McpToolHelper.ParseGuid(runId, "runId")),
                cancellationToken);
            return JsonSerializer.Serialize(new
            {
                run = new
                {
                    run.Id,
                    run.Status,
                    run.StartedAt,
                    run.CompletedAt,
                    run.DurationMs,
                    run.TotalSteps,
                    run.PassedSteps,
                    run.FailedSteps,
                    run.SkippedSteps,
                    stepResults = run.StepResults
                }
            }, McpToolHelper.JsonOptions);
        }

        // With neither id present, the null-coalescing throw raises McpContextException before any
        // query is sent. A present but malformed scenarioId is left to ParseGuid.
        var scenarioGuid = McpToolHelper.ParseGuid(
            scenarioId ?? throw new McpContextException("Either scenarioId or runId is required."),
            "scenarioId");
        // take is clamped to the range 1 to 100, so 0 or a negative value becomes 1 and 500
        // becomes 100. skip is passed to the query unchanged.
        take = Math.Clamp(take, 1, 100);
        var list = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.GetTestScenarioRuns.GetTestScenarioRunsQuery(
                organizationId, scenarioGuid, skip, take), cancellationToken);
        // The echoed skip and take are the values actually used. For example, a caller who asked
        // for 500 sees take = 100, can add take to skip for the next page, and compares against
        // totalCount to know when to stop.
        return JsonSerializer.Serialize(new
        {
            items = list.Items.Select(r => new
            {
                r.Id, r.Status, r.StartedAt, r.CompletedAt, r.DurationMs,
                r.TotalSteps, r.PassedSteps, r.FailedSteps, r.SkippedSteps
            }),
            totalCount = list.TotalCount,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The format string goes through ParseReportFormat before the query is built. The content
    /// comes back inline with the format, content type and file name that the export query
    /// produced.
    /// </summary>
    [McpServerTool(Name = "export_test_run")]
    [Description("Export a test run as a report. format 'json' (default), 'html' or 'junit' — use junit for CI " +
                 "systems that consume JUnit XML. Returns the report content inline. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ExportTestRun(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test run")] string testRunId,
        [Description("Report format: 'json' (default), 'html' or 'junit'")] string format = "json",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var export = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.ExportTestRun.ExportTestRunQuery(
                organizationId, McpToolHelper.ParseGuid(testRunId, "testRunId"),
                ParseReportFormat(format)), cancellationToken);

        // The report content is a single field of the JSON envelope, so an html or junit report
        // reaches the caller as an escaped string value.
        return JsonSerializer.Serialize(new
        {
            content = export.Content,
            format = export.Format,
            contentType = export.ContentType,
            fileName = export.FileName
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns a progress snapshot of a run: completed and total cases, pass and fail counts, and
    /// the current duration. Status and CompletedAt come with the counters, so a caller polling
    /// this tool can decide from the same response whether to poll again.
    /// </summary>
    [McpServerTool(Name = "get_cli_run_status")]
    [Description("Poll the live progress of a test run: completed cases out of total, current pass/fail counts " +
                 "and elapsed time. Meant for watching a run that is still going; use get_test_run once it " +
                 "has finished. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetCliRunStatus(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test run")] string testRunId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var status = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.GetCliRunStatus.GetCliRunStatusQuery(
                organizationId, McpToolHelper.ParseGuid(testRunId, "testRunId")), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            status.Id,
            status.Status,
            status.CompletedCases,
            status.TotalCases,
            status.PassedCases,
            status.FailedCases,
            status.CurrentDurationMs,
            status.StartedAt,
            status.CompletedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// testRunIds is a single comma-separated string turned into a list by ParseGuidList. The
    /// command receives the whole list plus the acting user's id, and whatever the command returns
    /// is echoed back as deleted.
    /// </summary>
    [McpServerTool(Name = "bulk_delete_test_runs")]
    [Description("Delete several test runs and everything recorded with them — results, assertion outcomes, " +
                 "response bodies. Cannot be undone. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> BulkDeleteTestRuns(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Comma-separated test run Ids to delete")] string testRunIds,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var ids = McpToolHelper.ParseGuidList(testRunIds, "testRunIds");

        var deleted = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Commands.BulkDeleteTestRuns.BulkDeleteTestRunsCommand(
                organizationId, ids, userId), cancellationToken);
        return JsonSerializer.Serialize(new { status = "deleted", deleted }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lists every share link of a run, shaping each through SharedReportView. totalCount is simply
    /// the number of links returned, because this query takes no skip or take.
    /// </summary>
    [McpServerTool(Name = "list_shared_reports")]
    [Description("List the share links that exist for a test run, with their access level and expiry. " +
                 "Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListSharedReports(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public Id (Guid) of the test run")] string testRunId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var reports = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.GetSharedReportsByTestRun.GetSharedReportsByTestRunQuery(
                organizationId, McpToolHelper.ParseGuid(testRunId, "testRunId")), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            reports = reports.Select(SharedReportView),
            totalCount = reports.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches on action without regard to case. Each branch demands only its own id through
    /// RequiredGuid, which is also given the action name. accessLevel is parsed only in the create
    /// branch. expiresInHours is used by create and extend, while revoke ignores both accessLevel
    /// and expiresInHours.
    /// </summary>
    [McpServerTool(Name = "manage_shared_report")]
    [Description("Create, extend or revoke a share link for a test run. action: 'create' (needs testRunId; accessLevel 'team' keeps it inside the organization, 'public' makes the run readable by anyone holding the link), 'extend' (needs sharedReportId and expiresInHours), 'revoke' (needs sharedReportId — the link stops working immediately). Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageSharedReport(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("What to do: 'create', 'extend' or 'revoke'")] string action,
        [Description("Public Id (Guid) of the test run. Required for 'create'.")] string? testRunId = null,
        [Description("Public Id (Guid) of the share link. Required for 'extend' and 'revoke'.")] string? sharedReportId = null,
        [Description("Who may open the link: 'team' (default) or 'public'. Only for 'create'.")] string accessLevel = "team",
        [Description("How long the link stays valid, in hours. Defaults to 168 (7 days).")] int expiresInHours = 168,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // ToLowerInvariant lets 'Create' or 'CREATE' match 'create' the same way on any server
        // culture.
        switch (action.ToLowerInvariant())
        {
            case "create":
                // create needs testRunId, and the new link is returned through the same
                // SharedReportView shape used by list_shared_reports.
                var created = await mediator.Send(
                    new Qualetro.Modules.Testing.Application.Commands.CreateSharedReport.CreateSharedReportCommand(
                        organizationId, McpToolHelper.RequiredGuid(testRunId, "testRunId", "create"),
                        ParseAccessLevel(accessLevel), expiresInHours, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "created", report = SharedReportView(created) },
                    McpToolHelper.JsonOptions);

            case "extend":
                // extend sends the id and the expiresInHours value, including the default of 168
                // when the caller passed none. The updated link is returned in the list view's
                // shape.
                var extended = await mediator.Send(
                    new Qualetro.Modules.Testing.Application.Commands.ExtendSharedReportExpiry.ExtendSharedReportExpiryCommand(
                        organizationId, McpToolHelper.RequiredGuid(sharedReportId, "sharedReportId", "extend"),
                        expiresInHours, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "extended", report = SharedReportView(extended) },
                    McpToolHelper.JsonOptions);

            case "revoke":
                // The id is parsed into a local before sending so the same Guid can be echoed
                // back. revoke returns that id rather than a report view.
                var revoked = McpToolHelper.RequiredGuid(sharedReportId, "sharedReportId", "revoke");
                await mediator.Send(
                    new Qualetro.Modules.Testing.Application.Commands.RevokeSharedReport.RevokeSharedReportCommand(
                        organizationId, revoked, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "revoked", sharedReportId = revoked },
                    McpToolHelper.JsonOptions);

            default:
                // An unknown action throws before any command is sent, and the message lists the
                // three accepted values.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'extend' or 'revoke'.");
        }
    }

    /// <summary>
    /// Lists the tokens cached for one environment through TokenView. Unlike the run tools, this
    /// query is scoped by the session's project public id as well as the organization.
    /// </summary>
    [McpServerTool(Name = "list_oauth2_tokens")]
    [Description("List the OAuth 2.0 tokens cached for an environment, with their grant type and expiry. Access " +
                 "and refresh token values are never returned. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListOAuth2Tokens(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("Public Id (Guid) of the environment")] string environmentId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // ProjectPublicId is read with ! and .Value after the RequireProjectContext call above.
        // That call has to stay ahead of this line.
        var tokens = await mediator.Send(
            new Qualetro.Modules.Testing.Application.Queries.GetOAuth2Tokens.GetOAuth2TokensQuery(
                organizationId, session.ProjectPublicId!.Value,
                McpToolHelper.ParseGuid(environmentId, "environmentId")), cancellationToken);

        return JsonSerializer.Serialize(new { tokens = tokens.Select(TokenView), totalCount = tokens.Count },
            McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Follows the same action dispatch as manage_shared_report. tokenName and authorizationCode
    /// reach only the request command and may be null there. The optional suite id goes to request
    /// and refresh but not to delete.
    /// </summary>
    [McpServerTool(Name = "manage_oauth2_token")]
    [Description("Request, refresh or delete an OAuth 2.0 token for an environment. action: 'request' (needs environmentId; for the client_credentials grant this works headless, for authorization_code you must supply an authorizationCode obtained in a browser), 'refresh' (needs tokenId), 'delete' (needs tokenId). Token values are never returned. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageOAuth2Token(
        McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser, IMediator mediator,
        [Description("What to do: 'request', 'refresh' or 'delete'")] string action,
        [Description("Public Id (Guid) of the environment. Required for 'request'.")] string? environmentId = null,
        [Description("Public Id (Guid) of the token. Required for 'refresh' and 'delete'.")] string? tokenId = null,
        [Description("Name to store the token under. Only for 'request'.")] string? tokenName = null,
        [Description("Authorization code from a browser flow. Only for the authorization_code grant.")] string? authorizationCode = null,
        [Description("Public Id (Guid) of a test suite whose auth config to use instead of the environment's")] string? testSuiteId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        // Read once here, the project id is passed into all three commands.
        var projectPublicId = session.ProjectPublicId!.Value;
        // A null testSuiteId stays null. Any other string must parse, so an empty string goes to
        // ParseGuid rather than counting as absent, and this happens for every action, including
        // delete.
        Guid? suiteId = testSuiteId is null ? null : McpToolHelper.ParseGuid(testSuiteId, "testSuiteId");

        switch (action.ToLowerInvariant())
        {
            case "request":
                // request needs environmentId. The other values, including the possibly null suite
                // id, are handed to the command unchanged.
                var requested = await mediator.Send(
                    new Qualetro.Modules.Testing.Application.Commands.RequestOAuth2Token.RequestOAuth2TokenCommand(
                        organizationId, projectPublicId,
                        McpToolHelper.RequiredGuid(environmentId, "environmentId", "request"),
                        tokenName, authorizationCode, userId, suiteId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "requested", token = TokenView(requested) },
                    McpToolHelper.JsonOptions);

            case "refresh":
                // refresh identifies the token by tokenId and may switch to a suite's auth config
                // through the parsed suite id.
                var refreshed = await mediator.Send(
                    new Qualetro.Modules.Testing.Application.Commands.RefreshOAuth2Token.RefreshOAuth2TokenCommand(
                        organizationId, projectPublicId,
                        McpToolHelper.RequiredGuid(tokenId, "tokenId", "refresh"), userId, suiteId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "refreshed", token = TokenView(refreshed) },
                    McpToolHelper.JsonOptions);

            case "delete":
                // As in revoke above, the parsed id is kept so it can be echoed back. delete
                // returns that id rather than a token view.
                var deleted = McpToolHelper.RequiredGuid(tokenId, "tokenId", "delete");
                await mediator.Send(
                    new Qualetro.Modules.Testing.Application.Commands.DeleteOAuth2Token.DeleteOAuth2TokenCommand(
                        organizationId, projectPublicId, deleted, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", tokenId = deleted }, McpToolHelper.JsonOptions);

            default:
                // Any other action throws before a command is sent, naming the three accepted
                // values.
                throw new McpContextException($"Invalid action '{action}'. Use 'request', 'refresh' or 'delete'.");
        }
    }
}
