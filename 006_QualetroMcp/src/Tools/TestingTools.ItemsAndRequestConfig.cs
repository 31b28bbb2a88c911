/*
 * MCP tools on the partial TestingTools class that move and reorder test items, read test cases
 * and their request configurations, delete configurations, edit request headers and list spec
 * endpoints that a test case can link to. Every tool follows the same path: it loads the session,
 * requires a project context and takes the organization from the session or the current user. It
 * then parses its string Guid arguments, sends one MediatR command or query and serializes an
 * anonymous object with the shared JsonOptions. Errors in input surface as McpContextException or
 * as whatever the McpToolHelper parsers raise. The small private helpers map item-type strings to
 * TestFolderType and shape folder DTOs into a common tuple and JSON form.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.AddRequestHeader;
using Qualetro.Modules.Testing.Application.Commands.DeleteRequestConfig;
using Qualetro.Modules.Testing.Application.Commands.DeleteRequestHeader;
using Qualetro.Modules.Testing.Application.Commands.MoveScenarioToFolder;
using Qualetro.Modules.Testing.Application.Commands.MoveTestSuiteToFolder;
using Qualetro.Modules.Testing.Application.Commands.ReorderAssertions;
using Qualetro.Modules.Testing.Application.Commands.ReorderRequestHeaders;
using Qualetro.Modules.Testing.Application.Commands.ReorderTestCases;
using Qualetro.Modules.Testing.Application.Commands.ReorderTestSuites;
using Qualetro.Modules.Testing.Application.Commands.UpdateRequestHeader;
using Qualetro.Modules.Testing.Application.Queries.GetSpecEndpointsForLinking;
using Qualetro.Modules.Testing.Application.Queries.GetTestCaseById;
using Qualetro.Modules.Testing.Application.Queries.GetTestCases;
using Qualetro.Modules.Testing.Application.Queries.GetRequestConfigByTestCase;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Mcp.Tools;

public partial class TestingTools
{
    /// <summary>
    /// Sends one move command for a suite or a scenario. A null folder id is passed through as the
    /// target, which the tool description treats as the root level.
    /// </summary>
    [McpServerTool(Name = "move_test_item_to_folder")]
    [Description("Move a test suite or a scenario into a folder, or out of every folder. Omit folderId to move the item back to the root level. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> MoveTestItemToFolder(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("What is being moved: 'suite' or 'scenario'")] string itemType,
        [Description("Public Id (Guid) of the test suite or scenario")] string itemId,
        [Description("Public Id (Guid) of the target folder. Omit to move the item to the root level.")] string? folderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // The session's organization wins, and the current user's organization is read only when
        // the session carries none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        // The null-forgiving access relies on RequireProjectContext having run above; calling it
        // before that check could dereference a missing project id.
        var projectId = session.ProjectPublicId!.Value;
        var itemGuid = McpToolHelper.ParseGuid(itemId, "itemId");
        // Only a null folderId becomes a null Guid. An empty string is not null, so it still goes
        // through ParseGuid.
        var folderGuid = folderId is null ? (Guid?)null : McpToolHelper.ParseGuid(folderId, "folderId");

        // ParseFolderType throws for anything but 'suite' or 'scenario', so this switch needs no
        // default branch and exactly one command is sent. Both commands take their arguments in
        // the same order.
        switch (ParseFolderType(itemType))
        {
            case TestFolderType.Suite:
                await mediator.Send(new MoveTestSuiteToFolderCommand(orgId, projectId, itemGuid, folderGuid, userId), cancellationToken);
                break;
            case TestFolderType.Scenario:
                await mediator.Send(new MoveScenarioToFolderCommand(orgId, projectId, itemGuid, folderGuid, userId), cancellationToken);
                break;
        }

        // The echoed itemType is lower-cased, so an input of 'Suite' comes back as 'suite'. The
        // ids are the parsed Guids rather than the raw strings.
        return JsonSerializer.Serialize(new { status = "moved", itemType = itemType.ToLowerInvariant(), itemId = itemGuid, folderId = folderGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends one reorder command whose scope depends on itemType. The id list is passed in the
    /// given order, and the parent id comes from a different optional argument for each type.
    /// </summary>
    [McpServerTool(Name = "reorder_test_items")]
    [Description("Set the display order of test suites within a project (or within one folder), of test cases within a suite, or of assertions within a test case. Send the COMPLETE list of ids for that level in the order you want. itemType 'suite' needs nothing but the ids (add parentFolderId to order inside a folder), 'test_case' needs testSuiteId, 'assertion' needs testCaseId. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ReorderTestItems(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("What is being ordered: 'suite', 'test_case' or 'assertion'")] string itemType,
        [Description("Comma-separated ids in the desired order — the complete list for that level")] string itemIds,
        [Description("Public Id (Guid) of the test suite. Required for itemType 'test_case'.")] string? testSuiteId = null,
        [Description("Public Id (Guid) of the test case. Required for itemType 'assertion'.")] string? testCaseId = null,
        [Description("Public Id (Guid) of the folder whose suites are being ordered. Only for itemType 'suite'.")] string? parentFolderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        // The id list is parsed before itemType is checked. A malformed list therefore fails even
        // when itemType is also invalid.
        var ids = McpToolHelper.ParseGuidList(itemIds, "itemIds");

        // The lower-cased value drives the switch and is echoed in the response, so callers see
        // the normalized spelling.
        var normalized = itemType.ToLowerInvariant();
        switch (normalized)
        {
            case "suite":
                // For suites, the project comes from the session and parentFolderId is optional;
                // null orders suites at project level. testSuiteId and testCaseId are ignored in
                // this branch.
                await mediator.Send(new ReorderTestSuitesCommand(
                    orgId, session.ProjectPublicId!.Value, ids, userId,
                    parentFolderId is null ? null : McpToolHelper.ParseGuid(parentFolderId, "parentFolderId")),
                    cancellationToken);
                break;
            case "test_case":
                // testSuiteId is required only in this branch and is checked when the command is
                // built. parentFolderId and testCaseId are ignored here.
                await mediator.Send(new ReorderTestCasesCommand(orgId,
                    McpToolHelper.RequiredGuid(testSuiteId, "testSuiteId", "test_case"), ids, userId), cancellationToken);
                break;
            case "assertion":
                // testCaseId is required only for assertions. Any suite or folder id supplied
                // alongside it is ignored.
                await mediator.Send(new ReorderAssertionsCommand(orgId,
                    McpToolHelper.RequiredGuid(testCaseId, "testCaseId", "assertion"), ids, userId), cancellationToken);
                break;
            default:
                throw new McpContextException($"Invalid itemType '{itemType}'. Use 'suite', 'test_case' or 'assertion'.");
        }

        // count is the number of parsed ids, so 'a,b,c' with three valid Guids reports 3. It does
        // not confirm how many items the command changed.
        return JsonSerializer.Serialize(new { status = "reordered", itemType = normalized, count = ids.Count }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so 'SCENARIO' maps to Scenario. The
    /// error message echoes the caller's original spelling.
    /// </summary>
    private static TestFolderType ParseFolderType(string value) => value.ToLowerInvariant() switch
    {
        "suite" => TestFolderType.Suite,
        "scenario" => TestFolderType.Scenario,
        _ => throw new McpContextException($"Invalid value '{value}'. Use 'suite' or 'scenario'.")
    };

    /// <summary>
    /// The two overloads project both folder DTO kinds onto the same (Id, Name) tuple. Code that
    /// handles either kind can then share one path.
    /// </summary>
    private static (Guid Id, string Name) Describe(TestSuiteFolderDto folder) => (folder.Id, folder.Name);
    private static (Guid Id, string Name) Describe(ScenarioFolderDto folder) => (folder.Id, folder.Name);

    /// <summary>
    /// Builds a flat status, type, id and name JSON object. How the TestFolderType enum is written
    /// depends on McpToolHelper.JsonOptions.
    /// </summary>
    private static string SerializeFolder(string status, TestFolderType type, Guid id, string name)
        => JsonSerializer.Serialize(new { status, type, id, name }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Has two modes. A testCaseId returns one case in detail, and otherwise the suite's cases are
    /// returned as a page.
    /// </summary>
    [McpServerTool(Name = "list_test_cases")]
    [Description("List the test cases of a suite in execution order. Pass testCaseId to get one case in full instead — with its request config, assertions and response extractions — and then testSuiteId is not needed. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListTestCases(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public Id (Guid) of the test suite. Required unless testCaseId is given.")] string? testSuiteId = null,
        [Description("Public Id (Guid) of a single test case. When given, returns that case in full.")] string? testCaseId = null,
        [Description("Number of test cases to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of test cases to return (default 100, max 100)")] int take = 100,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // testCaseId takes precedence. When it is given, testSuiteId, skip and take are ignored
        // entirely, even if they are invalid.
        if (testCaseId is not null)
        {
            var testCase = await mediator.Send(new GetTestCaseByIdQuery(orgId, McpToolHelper.ParseGuid(testCaseId, "testCaseId")), cancellationToken);

            // The detail view summarizes rather than copies. The request config carries
            // HeaderCount instead of the headers, assertions keep only Id and Type, and
            // extractions keep only Id. get_request_config is the tool that returns headers in
            // full.
            return JsonSerializer.Serialize(new
            {
                testCase = new
                {
                    testCase.Id,
                    testCase.Name,
                    testCase.Order,
                    testCase.AuthMode,
                    testCase.AuthType,
                    testCase.RowVersion,
                    requestConfig = testCase.RequestConfig is null ? null : new
                    {
                        testCase.RequestConfig.Id,
                        testCase.RequestConfig.Method,
                        testCase.RequestConfig.Url,
                        testCase.RequestConfig.ContentType,
                        testCase.RequestConfig.TimeoutMs,
                        testCase.RequestConfig.HeaderCount
                    },
                    assertions = testCase.Assertions.Select(a => new { a.Id, a.Type }),
                    responseExtractions = testCase.ResponseExtractions.Select(e => new { e.Id }),
                    linkedEndpoint = testCase.LinkedEndpoint is null ? null : new
                    {
                        endpointId = testCase.LinkedEndpoint.EndpointPublicId,
                        path = testCase.LinkedEndpoint.Path,
                        method = testCase.LinkedEndpoint.Method
                    }
                }
            }, McpToolHelper.JsonOptions);
        }

        // The throw expression inside ?? fires only when neither id was given. testSuiteId is
        // parsed only on this path.
        var suiteId = McpToolHelper.ParseGuid(testSuiteId ?? throw new McpContextException("Either testSuiteId or testCaseId is required."), "testSuiteId");
        // take is forced into 1 to 100, so 0 or -5 become 1 and 500 becomes 100. skip is passed
        // through unclamped.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(new GetTestCasesQuery(orgId, suiteId, skip, take), cancellationToken);

        // The response echoes the clamped take and the unchanged skip, so a caller that asked for
        // 500 sees 100. totalCount comes from the query and lets it page further.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(tc => new
            {
                tc.Id,
                tc.Name,
                tc.Order,
                tc.Method,
                tc.Url,
                tc.AuthMode,
                tc.AssertionCount,
                linkedEndpoint = tc.LinkedEndpoint is null ? null : new
                {
                    endpointId = tc.LinkedEndpoint.EndpointPublicId,
                    path = tc.LinkedEndpoint.Path,
                    method = tc.LinkedEndpoint.Method
                }
            }),
            totalCount = result.TotalCount,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns every field of the request configuration, including its scripts and each header with
    /// its id.
    /// </summary>
    [McpServerTool(Name = "get_request_config")]
    [Description("Get the full request configuration of a test case: method, URL, body, scripts and all headers with their ids. Returns null when the case has no request yet — use set_test_case_request to create one. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetRequestConfig(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public Id (Guid) of the test case")] string testCaseId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");
        // Unlike ListTestCases, this query also receives the user id.
        var config = await mediator.Send(new GetRequestConfigByTestCaseQuery(orgId, caseGuid, userId), cancellationToken);

        // A case without a configuration is not an error here. The tool returns a normal JSON
        // result with status 'not_found' and a hint, so callers must check status rather than
        // catch an exception.
        if (config is null)
            return JsonSerializer.Serialize(new { status = "not_found", message = "This test case has no request configuration yet. Use 'set_test_case_request'." }, McpToolHelper.JsonOptions);

        // Headers are projected with the DTO's Key renamed to Name, matching the 'name' argument
        // of manage_request_header. Their ids are the ones that manage_request_header expects.
        return JsonSerializer.Serialize(new
        {
            config.Id,
            config.Method,
            config.Url,
            config.Body,
            config.ContentType,
            config.TimeoutMs,
            config.FollowRedirects,
            config.VerifySsl,
            config.UrlEncoding,
            config.PreRequestScript,
            config.PostResponseScript,
            headers = config.Headers.Select(h => new { h.Id, Name = h.Key, h.Value, h.IsEnabled, h.Order })
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes the configuration through the command; whether the test case stays is up to that
    /// command's handler. The response echoes the parsed case Guid.
    /// </summary>
    [McpServerTool(Name = "delete_request_config")]
    [Description("Remove a test case's entire request configuration — method, URL, body, scripts and all of its headers. The test case itself stays. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> DeleteRequestConfig(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public Id (Guid) of the test case")] string testCaseId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");
        await mediator.Send(new DeleteRequestConfigCommand(orgId, caseGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", testCaseId = caseGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// One tool dispatches four header operations. Each branch validates only the arguments it
    /// needs and ignores the rest.
    /// </summary>
    [McpServerTool(Name = "manage_request_header")]
    [Description("Add, change, remove or reorder a request header on a test case. action: 'add' (needs name and value), 'update' (needs headerId, name and value — the command replaces both), 'delete' (needs headerId), 'reorder' (needs headerIds as the complete list in the desired order). Get header ids from get_request_config. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageRequestHeader(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("What to do: 'add', 'update', 'delete' or 'reorder'")] string action,
        [Description("Public Id (Guid) of the test case")] string testCaseId,
        [Description("Public Id (Guid) of the header. Required for 'update' and 'delete'.")] string? headerId = null,
        [Description("Header name, e.g. 'X-Api-Key'. Required for 'add' and 'update'.")] string? name = null,
        [Description("Header value. Required for 'add' and 'update'. May contain {{variable}} placeholders.")] string? value = null,
        [Description("Whether the header is sent. Defaults to true.")] bool isEnabled = true,
        [Description("Comma-separated header Ids in the desired order. Required for 'reorder'.")] string? headerIds = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");

        // Every branch either returns or throws, so no return follows the switch.
        switch (action.ToLowerInvariant())
        {
            case "add":
                // name is checked before value because arguments are evaluated left to right, so a
                // call missing both reports name first. isEnabled defaults to true.
                var added = await mediator.Send(new AddRequestHeaderCommand(orgId, caseGuid,
                    McpToolHelper.RequiredText(name, "name", "add"), McpToolHelper.RequiredText(value, "value", "add"),
                    isEnabled, userId), cancellationToken);
                // The response uses the returned header's Key and Order, giving the caller the new
                // header id and the order it landed in.
                return JsonSerializer.Serialize(new { status = "added", headerId = added.Id, name = added.Key, order = added.Order }, McpToolHelper.JsonOptions);

            case "update":
                // headerId is validated before name and value, so a missing id is reported first.
                var updateId = McpToolHelper.RequiredGuid(headerId, "headerId", "update");
                await mediator.Send(new UpdateRequestHeaderCommand(orgId, caseGuid, updateId,
                    McpToolHelper.RequiredText(name, "name", "update"), McpToolHelper.RequiredText(value, "value", "update"),
                    isEnabled, userId), cancellationToken);
                // Like add, update passes name, value and isEnabled together, so the default
                // isEnabled of true applies when the caller omits it.
                return SerializeHeaderAction("updated", updateId);

            case "delete":
                // delete needs only headerId; any name, value or isEnabled given alongside it is
                // ignored.
                var deleteId = McpToolHelper.RequiredGuid(headerId, "headerId", "delete");
                await mediator.Send(new DeleteRequestHeaderCommand(orgId, caseGuid, deleteId, userId), cancellationToken);
                return SerializeHeaderAction("deleted", deleteId);

            case "reorder":
                // RequiredText first rejects a missing list with an action-specific message, and
                // ParseGuidList then parses the text it returns.
                var ids = McpToolHelper.ParseGuidList(McpToolHelper.RequiredText(headerIds, "headerIds", "reorder"), "headerIds");
                await mediator.Send(new ReorderRequestHeadersCommand(orgId, caseGuid, ids, userId), cancellationToken);
                // count is the number of parsed ids sent with the command.
                return JsonSerializer.Serialize(new { status = "reordered", count = ids.Count }, McpToolHelper.JsonOptions);

            // The error echoes the action as given, before lower-casing.
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'add', 'update', 'delete' or 'reorder'.");
        }
    }

    /// <summary>
    /// Lists a spec's endpoints as link targets; the link itself is made by another tool.
    /// </summary>
    [McpServerTool(Name = "list_linkable_endpoints")]
    [Description("List the endpoints of an API spec that a test case can be linked to, with path, method and the version they come from. Use link_endpoint to establish the link. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListLinkableEndpoints(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public Id (Guid) of the API specification")] string specId,
        [Description("Public Id (Guid) of a specific spec version. Omit for the current one.")] string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, "specId");
        // A null versionId is passed as a null Guid; selecting the version is left to the query.
        var versionGuid = versionId is null ? (Guid?)null : McpToolHelper.ParseGuid(versionId, "versionId");

        var endpoints = await mediator.Send(new GetSpecEndpointsForLinkingQuery(orgId, specGuid, versionGuid), cancellationToken);

        // The projection is lazy and runs during serialization. endpointId comes from each
        // endpoint's PublicId.
        var list = endpoints.Select(e => new
        {
            endpointId = e.PublicId,
            path = e.Path,
            method = e.Method,
            versionNumber = e.VersionNumber
        });

        // No paging is applied, so totalCount is the full number of endpoints the query returned
        // and equals the length of the list.
        return JsonSerializer.Serialize(new { endpoints = list, totalCount = endpoints.Count }, McpToolHelper.JsonOptions);
    }
}
