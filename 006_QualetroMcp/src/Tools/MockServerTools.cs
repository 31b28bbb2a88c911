/*
 * Exposes mock server management as MCP tools. Each static method resolves the session and
 * organization, builds a MediatR query or command, awaits it and returns a hand-built JSON
 * projection of the result. Project-level tools check project context and take the project from
 * the session; organization-level tools check organization context and never read the project.
 * Several tools route through a lowercased action or view switch and reject unknown values with
 * McpContextException. Update tools that accept optional arguments read the current record first
 * and fill each omitted argument from it, while the private parse helpers turn loose strings into
 * enums, Guid lists and reset flags.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using MediatR;
using Qualetro.Modules.Identity.Contracts;
using Microsoft.Extensions.Configuration;
using Qualetro.Modules.MockServer.Application.Commands.BulkDeleteMockRules;
using Qualetro.Modules.MockServer.Application.Commands.BulkRegenerateMockRules;
using Qualetro.Modules.MockServer.Application.Commands.RegenerateMockRule;
using Qualetro.Modules.MockServer.Application.Commands.ReorderMockRules;
using Qualetro.Modules.MockServer.Application.Commands.ResetMockRuleState;
using Qualetro.Modules.MockServer.Application.Commands.SyncMockRuleFromSpec;
using System.Text.Json;
using Qualetro.Modules.MockServer.Application.Queries.GetMockRuleState;
using Qualetro.Modules.MockServer.Application.Queries.CheckMockRuleDrift;
using Qualetro.Modules.MockServer.Application.Queries.PreviewSmartMock;
using Qualetro.Modules.MockServer.Application.Queries.GetSmartMockMatchingRules;
using Qualetro.Modules.MockServer.Application.Commands.CreateSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Application.Commands.DeleteSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Application.Commands.ToggleSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Application.Commands.UpdateSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Application.Commands.ClearRequestLogs;
using Qualetro.Modules.MockServer.Application.Commands.UpdateMockServer;
using Qualetro.Modules.MockServer.Application.Commands.RegenerateMockServerToken;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Only the parameters carrying a Description are documented for the MCP client; the server,
/// session store, current user, mediator and configuration parameters are services each tool reads
/// from. The CancellationToken is handed to every mediator.Send.
/// </summary>
[McpServerToolType]
public class MockServerTools
{
    /// <summary>
    /// The public host used in mock server URLs; empty when it is not configured.
    /// </summary>
    internal static string GetMockPublicHost(IConfiguration configuration) =>
        configuration["MockServer:PublicHost"] ?? string.Empty;
    
    /// <summary>
    /// Every project-level tool in this class is gated by either mock-server:read or
    /// mock-server:manage; this read shares its GetMockServerByProject query with UpdateMockServer,
    /// which needs the Id and override fields the query returns.
    /// </summary>
    [McpServerTool(Name = "get_mock_server")]
    [Description(
        "Get the mock server status and URL for the active project. Returns server details "
        + "including MockCode, URL, active status, rule count, and Smart Mock settings. "
        + "Returns null if no mock server exists yet (use create_mock_server to create one). "
        + "Set includeStats to also get rule, request-log and spec-coverage statistics. "
        + "The access token is never returned; when requireToken is on, the only way to "
        + "obtain one is 'regenerate_mock_server_token' (which invalidates the old token). "
        + "Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> GetMockServer(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        IConfiguration configuration,
        [Description("Also return rule counts, request-log aggregates and which spec endpoints have no mock rule yet. Defaults to false.")] bool includeStats = false,
        CancellationToken cancellationToken = default)
    {
        // These two calls open every project tool, and the order matters: the context check runs
        // before ProjectPublicId is used, because that property is later read with .Value, which
        // throws InvalidOperationException on a null Guid?.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        // An organization id stored on the session takes precedence; GetRequiredOrganizationId on
        // the signed-in user is consulted only when the session holds none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The query also receives the configured public host, the same value UpdateMockServer and
        // RegenerateMockServerToken pass along when they read or return a MockUrl.
        var query = new Qualetro.Modules.MockServer.Application.Queries.GetMockServerByProject.GetMockServerByProjectQuery(
            orgId, session.ProjectPublicId!.Value, GetMockPublicHost(configuration));
        var result = await mediator.Send(query, cancellationToken);
        
        // A missing server is not treated as an error here: the tool answers with a not_found
        // status pointing to create_mock_server, whereas UpdateMockServer and
        // RegenerateMockServerToken throw McpContextException in the same situation.
        if (result is null)
        {
            return JsonSerializer.Serialize(
                new { status = "not_found", message = "No mock server exists for this project. Use 'create_mock_server' to create one." },
                McpToolHelper.JsonOptions);
        }

        // Only on request — loading rules, logs and every spec ruleset is not free,
        // and most callers ("what is the URL?") need none of it.
        var stats = includeStats
            ? await mediator.Send(
                new Qualetro.Modules.MockServer.Application.Queries.GetMockServerStats.GetMockServerStatsQuery(
                    orgId, session.ProjectPublicId!.Value),
                cancellationToken)
            : null;
        
        // Every returned field is named explicitly, so a new DTO property stays hidden from
        // clients until it is added here. No field in this projection carries the access token.
        // RowVersion is included because update_mock_server takes it back as a Base64 string for
        // optimistic concurrency.
        return JsonSerializer.Serialize(new
        {
            result.Id,
            result.MockCode,
            result.Name,
            result.IsActive,
            result.MockUrl,
            result.ProxyModeEnabled,
            result.ProxyTargetUrl,
            result.CorsEnabled,
            result.AllowedOrigins,
            result.RuleCount,
            result.FakerLocale,
            result.DefaultTimeFormat,
            result.DefaultTimeZone,
            result.DefaultMockType,
            result.BuiltInMatchingEnabled,
            result.RequireToken,
            result.RowVersion,
            result.CreatedAt,
            result.ModifiedAt,
            stats = stats is null ? null : new
            {
                rules = new { stats.Rules.Total, stats.Rules.Active, stats.Rules.Inactive, stats.Rules.AutoGenerated, stats.Rules.Manual },
                logs = new { stats.Logs.TotalRequests, stats.Logs.AvgResponseTimeMs, topPaths = stats.Logs.TopPaths.Select(p => new { p.Path, p.Count }) },
                coverage = new
                {
                    stats.Coverage.SpecName,
                    stats.Coverage.TotalEndpoints,
                    stats.Coverage.CoveredEndpoints,
                    stats.Coverage.Percentage,
                    uncovered = stats.Coverage.UncoveredEndpoints.Select(e => new { e.Method, e.Path }),
                },
            },
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// Only the optional name comes from the client; organization, project and the creating user
    /// are all taken from the session and the current user.
    /// </summary>
    [McpServerTool(Name = "create_mock_server")]
    [Description(
        "Create a new mock server for the active project. Each project can have one mock server. "
        + "Returns the created server with its unique MockCode and URL. "
        + "Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> CreateMockServer(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Optional display name for the mock server")] string? name = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Write tools also resolve the user id, which each command carries alongside the
        // organization; read tools such as get_mock_server never ask for it.
        var userId = currentUser.GetRequiredUserId();
        
        var command = new Qualetro.Modules.MockServer.Application.Commands.CreateMockServer.CreateMockServerCommand(
            orgId, session.ProjectPublicId!.Value, name, userId);
        var result = await mediator.Send(command, cancellationToken);
        
        // Proxy, CORS and Smart Mock settings are left out of this short projection;
        // get_mock_server returns them.
        return JsonSerializer.Serialize(new
        {
            result.Id,
            result.MockCode,
            result.Name,
            result.IsActive,
            result.MockUrl,
            result.RuleCount,
            result.CreatedAt,
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// list_mock_rules pages through one server's rules by explicit mockServerId, even though the
    /// other project tools derive the server from the session project.
    /// </summary>
    [McpServerTool(Name = "list_mock_rules")]
    [Description(
        "List all mock rules for a mock server with pagination. Returns rules sorted by priority "
        + "(lower = higher precedence) with path pattern, method, status code, and active status. "
        + "Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> ListMockRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock server")] string mockServerId,
        [Description("Number of rules to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of rules to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The id arrives as text and is converted by McpToolHelper.ParseGuid, together with the
        // parameter name, before any query is built.
        var msId = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));
        // take is forced into the range 1 to 100 before querying: 0 or a negative value becomes 1,
        // and 500 becomes 100. The clamped value is echoed in the response, so the client sees the
        // page size actually used.
        take = Math.Clamp(take, 1, 100);
        
        var query = new Qualetro.Modules.MockServer.Application.Queries.GetMockRules.GetMockRulesQuery(orgId, msId, skip, take);
        var result = await mediator.Send(query, cancellationToken);
        
        // Only list-level fields are returned here; response body, headers and the advanced
        // behaviour settings are not part of this projection and are read per rule through
        // GetMockRuleById, as UpdateMockRule does.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(r => new
            {
                r.Id,
                r.Name,
                r.Description,
                r.PathPattern,
                r.Method,
                r.Priority,
                r.IsActive,
                r.ResponseStatusCode,
                r.SourceSpecVersionId,
                r.IsStale,
                r.CreatedAt,
                r.ModifiedAt,
            }),
            result.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// The rule is attached to the server named by mockServerId; the project from the session is
    /// checked for context but not passed to the command.
    /// </summary>
    [McpServerTool(Name = "create_mock_rule")]
    [Description(
        "Create a new mock rule that defines how the mock server responds to matching requests. "
        + "At minimum, provide a name, path pattern, and response status code. "
        + "The path pattern supports wildcards (e.g., '/api/users/*' or '/api/v{version}/items/**'). "
        + "Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> CreateMockRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock server")] string mockServerId,
        [Description("Display name for the rule")] string name,
        [Description("URL path pattern to match (supports wildcards: * for single segment, ** for multiple)")] string pathPattern,
        [Description("HTTP method to match: get, post, put, patch, delete, head, options (null = any method)")] string? method = null,
        [Description("HTTP status code to return (default 200)")] int responseStatusCode = 200,
        [Description("Response body content (string or JSON)")] string? responseBody = null,
        [Description("Content-Type header for response (default 'application/json')")] string responseContentType = "application/json",
        [Description("Optional description for the rule")] string? description = null,
        [Description("Query parameter matching pattern as JSON object")] string? queryPattern = null,
        [Description("Header matching pattern as JSON object")] string? headersPattern = null,
        [Description("Rule priority — lower number = higher precedence (default 100)")] int? priority = null,
        [Description("Additional response headers as JSON object")] string? responseHeaders = null,
        [Description("Fixed delay in milliseconds before sending response")] int? delayMilliseconds = null,
        [Description("Enable dynamic template processing in response body (Handlebars-style)")] bool? isDynamic = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var msId = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));
        // A null method means any method. Any other string must name one of the seven methods
        // ParseHttpMethod knows, so an empty string is rejected rather than treated as any.
        var httpMethod = method is not null ? ParseHttpMethod(method) : (HttpMethodType?)null;
        
        // Arguments are positional. The null after delayMilliseconds, the one after isDynamic and
        // the six before userId sit in the same slots where UpdateMockRule passes the stored
        // random delay, conditional responses, error simulation, rate limit and state settings.
        // priority stays null when omitted, leaving any default to the command.
        var command = new Qualetro.Modules.MockServer.Application.Commands.CreateMockRule.CreateMockRuleCommand(
            orgId, msId, name, description, pathPattern, httpMethod,
            queryPattern, headersPattern, priority,
            responseStatusCode, responseContentType,
            responseHeaders, responseBody, delayMilliseconds, null,
            isDynamic, null,
            // A freshly created rule starts without the advanced behaviour options.
            null, null, null, null, null, null, userId);
        var result = await mediator.Send(command, cancellationToken);
        
        return JsonSerializer.Serialize(new
        {
            result.Id,
            result.Name,
            result.PathPattern,
            result.Method,
            result.Priority,
            result.IsActive,
            result.ResponseStatusCode,
            result.ResponseContentType,
            result.ResponseBody,
            result.IsDynamic,
            result.CreatedAt,
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// The update path rebuilds the whole rule: exposed parameters are taken as given, and only the
    /// settings this tool does not expose are copied from the stored rule.
    /// </summary>
    [McpServerTool(Name = "update_mock_rule")]
    [Description(
        "Update an existing mock rule. All fields are required — pass the current values for fields "
        + "you don't want to change. Use 'list_mock_rules' or 'get_mock_server' to get current rule details first. "
        + "Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> UpdateMockRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock rule to update")] string ruleId,
        [Description("Display name for the rule")] string name,
        [Description("URL path pattern to match")] string pathPattern,
        [Description("Rule priority (lower = higher precedence)")] int priority,
        [Description("Whether the rule is active")] bool isActive,
        [Description("HTTP status code to return")] int responseStatusCode,
        [Description("Content-Type header for response")] string responseContentType = "application/json",
        [Description("HTTP method to match: get, post, put, patch, delete, head, options (null = any)")] string? method = null,
        [Description("Optional description")] string? description = null,
        [Description("Query parameter matching pattern as JSON")] string? queryPattern = null,
        [Description("Header matching pattern as JSON")] string? headersPattern = null,
        [Description("Additional response headers as JSON")] string? responseHeaders = null,
        [Description("Response body content")] string? responseBody = null,
        [Description("Fixed delay in milliseconds before response")] int? delayMilliseconds = null,
        [Description("Enable dynamic template processing")] bool isDynamic = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var ruleGuid = McpToolHelper.ParseGuid(ruleId, nameof(ruleId));
        // Exposed fields are not merged with the stored rule: omitting method sends null, which
        // makes the rule match any method, and omitting isDynamic sends false. Only the fields
        // read from existing below survive an update untouched.
        var httpMethod = method is not null ? ParseHttpMethod(method) : (HttpMethodType?)null;
        
        // Fetch existing rule to preserve fields not exposed in MCP params
        var query = new Qualetro.Modules.MockServer.Application.Queries.GetMockRuleById.GetMockRuleByIdQuery(orgId, ruleGuid);
        // The read happens after ruleId has been parsed, and its result feeds only the advanced
        // settings in the command below.
        var existing = await mediator.Send(query, cancellationToken);

        // If the lookup yields null, the ?. reads fall back to no random delay, no conditional
        // responses, ErrorSimulationType.None, no error probability, no rate limit, a non-stateful
        // rule and no initial state.
        var command = new Qualetro.Modules.MockServer.Application.Commands.UpdateMockRule.UpdateMockRuleCommand(
            orgId, ruleGuid, name, description, pathPattern, httpMethod,
            queryPattern, headersPattern, priority, isActive,
            responseStatusCode, responseContentType,
            responseHeaders, responseBody, delayMilliseconds, existing?.DelayRandomMaxMilliseconds,
            isDynamic, existing?.ConditionalResponsesJson,
            existing?.ErrorSimulation ?? ErrorSimulationType.None,
            existing?.ErrorSimulationProbability,
            existing?.RateLimitMaxRequests,
            existing?.RateLimitWindow,
            existing?.IsStateful ?? false,
            existing?.InitialStateJson,
            userId);
        var result = await mediator.Send(command, cancellationToken);
        
        // Same projection as create_mock_rule, except ModifiedAt replaces CreatedAt.
        return JsonSerializer.Serialize(new
        {
            result.Id,
            result.Name,
            result.PathPattern,
            result.Method,
            result.Priority,
            result.IsActive,
            result.ResponseStatusCode,
            result.ResponseContentType,
            result.ResponseBody,
            result.IsDynamic,
            result.ModifiedAt,
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// Rule generation is scoped to the session project, so new rules land on that project's mock
    /// server; the spec id is passed to the command alongside it.
    /// </summary>
    [McpServerTool(Name = "generate_rules_from_spec")]
    [Description(
        "Automatically generate mock rules from an API specification. Creates one rule per endpoint "
        + "with Smart Mock responses based on schemas. Optionally target a specific spec version. "
        + "By default, skips endpoints that already have rules. Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> GenerateRulesFromSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the API specification to generate rules from")] string specId,
        [Description("Optional: The public Id (Guid) of a specific spec version. If omitted, uses all endpoints.")] string? versionId = null,
        [Description("If true (default), skip endpoints that already have mock rules")] bool skipExisting = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var sId = McpToolHelper.ParseGuid(specId, nameof(specId));
        // versionId is optional: null becomes a null Guid? and leaves the version choice to the
        // command, while any supplied string goes through ParseGuid.
        var vId = versionId is not null ? McpToolHelper.ParseGuid(versionId, nameof(versionId)) : (Guid?)null;
        
        var command = new Qualetro.Modules.MockServer.Application.Commands.GenerateMockRulesFromSpec.GenerateMockRulesFromSpecCommand(
            orgId, session.ProjectPublicId!.Value, sId, vId, skipExisting, userId);
        var result = await mediator.Send(command, cancellationToken);
        
        // RulesCreated and RulesSkipped are reported next to TotalEndpoints, and createdRules
        // describes only the rules made by this call, not the skipped ones.
        return JsonSerializer.Serialize(new
        {
            result.TotalEndpoints,
            result.RulesCreated,
            result.RulesSkipped,
            createdRules = result.CreatedRules.Select(r => new
            {
                r.Id,
                r.Name,
                r.Path,
                r.Method,
                r.ResponseStatusCode,
            }),
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// One tool serves two shapes: a filtered, paged list by default, or a single full log when
    /// logId is supplied.
    /// </summary>
    [McpServerTool(Name = "get_request_logs")]
    [Description(
        "Get request logs from the mock server showing recent incoming requests and matched rules. "
        + "Supports filtering by HTTP method, path, status code, and time range. "
        + "Pass logId to get ONE log with its full request and response bodies and headers "
        + "instead of the list — that is where you look when a request matched the wrong rule. "
        + "Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> GetRequestLogs(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock server")] string mockServerId,
        [Description("Filter by HTTP method (e.g., 'GET', 'POST')")] string? method = null,
        [Description("Filter by path containing this text")] string? pathContains = null,
        [Description("Filter by response status code")] int? statusCode = null,
        [Description("Number of logs to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of logs to return (default 50, max 100)")] int take = 50,
        [Description("Public Id (Guid) of a single log. When given, returns that one log in full (bodies and headers) and every filter and pagination parameter is ignored.")] string? logId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // mockServerId is parsed before the logId branch, so even a single-log lookup needs the
        // server id, and the detail query receives it together with the organization to scope the
        // log.
        var msId = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));
        // A supplied logId short-circuits the listing: method, pathContains, statusCode, skip and
        // take are never read on this path, not even by the clamp below.
        if (logId is not null)
        {
            var detail = await mediator.Send(
                new Qualetro.Modules.MockServer.Application.Queries.GetRequestLogDetail.GetRequestLogDetailQuery(
                    orgId, msId, McpToolHelper.ParseGuid(logId, nameof(logId))),
                cancellationToken);

            // The detail view is the only place request and response headers and bodies, client IP
            // and versioning strategy are returned; the list projection below omits them.
            return JsonSerializer.Serialize(new
            {
                log = new
                {
                    detail.Id,
                    detail.MatchedRuleId,
                    detail.MatchedRuleName,
                    detail.RequestMethod,
                    detail.RequestPath,
                    detail.RequestQuery,
                    detail.RequestHeaders,
                    detail.RequestBody,
                    detail.ClientIp,
                    detail.ResponseStatusCode,
                    detail.ResponseHeaders,
                    detail.ResponseBody,
                    detail.WasProxied,
                    detail.ResolvedVersion,
                    detail.VersioningStrategy,
                    detail.WasFallback,
                    detail.ElapsedMilliseconds,
                    detail.Timestamp,
                },
            }, McpToolHelper.JsonOptions);
        }

        // Clamping applies only to the list path; take=0 becomes 1 and take=250 becomes 100.
        take = Math.Clamp(take, 1, 100);

        // Only method, pathContains and statusCode narrow the list; the five null slots between
        // statusCode and skip are further query filters that this tool leaves unset.
        var query = new Qualetro.Modules.MockServer.Application.Queries.GetRequestLogs.GetRequestLogsQuery(
            orgId, msId, method, pathContains, statusCode, null, null, null, null, null, skip, take);
        var result = await mediator.Send(query, cancellationToken);
        
        // Each item carries its Id, which is the value to pass back as logId to retrieve that
        // request in full.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(l => new
            {
                l.Id,
                l.RequestMethod,
                l.RequestPath,
                l.RequestQuery,
                l.ResponseStatusCode,
                l.WasProxied,
                l.MatchedRuleName,
                l.Timestamp,
                l.ElapsedMilliseconds,
                l.ResolvedVersion,
                l.WasFallback,
            }),
            result.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// The matching test runs against one mock server's Smart Mock configuration, named by
    /// mockServerId.
    /// </summary>
    [McpServerTool(Name = "test_smart_mock")]
    [Description(
        "Test Smart Mock matching for a given field name. Returns which matching rule would apply "
        + "and what value it would generate. Useful for verifying Smart Mock configuration before "
        + "generating rules. Requires project context (call set_context first).")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> TestSmartMock(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock server")] string mockServerId,
        [Description("The field name to test matching for (e.g., 'email', 'firstName', 'createdAt')")] string fieldName,
        [Description("Optional JSON Schema type hint (e.g., 'string', 'integer', 'number', 'boolean')")] string? schemaType = null,
        [Description("Optional JSON Schema format hint (e.g., 'date-time', 'email', 'uri', 'uuid')")] string? schemaFormat = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var msId = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));
        
        // schemaType and schemaFormat are forwarded as free-text hints without parsing here; only
        // fieldName is a required argument.
        var query = new Qualetro.Modules.MockServer.Application.Queries.TestSmartMockMatching.TestSmartMockMatchingQuery(orgId, msId, fieldName, schemaType, schemaFormat);
        var result = await mediator.Send(query, cancellationToken);
        
        // The query result is serialized as is, so its shape is whatever the query's DTO defines,
        // unlike the hand-built projections in the other tools.
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// Rule deletion is addressed by rule id alone; no mock server id is needed.
    /// </summary>
    [McpServerTool(Name = "delete_mock_rule")]
    [Description(
        "Delete a mock rule from the active project's mock server. "
        + "Use 'list_mock_rules' to find the rule's public ID. "
        + "Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> DeleteMockRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public ID (GUID) of the mock rule to delete")] string ruleId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var ruleGuid = McpToolHelper.ParseGuid(ruleId, nameof(ruleId));
        
        var command = new Qualetro.Modules.MockServer.Application.Commands.DeleteMockRule.DeleteMockRuleCommand(orgId, ruleGuid, userId);
        // The command has no return value; the tool builds its reply from the parsed id.
        await mediator.Send(command, cancellationToken);
        
        // The reply echoes the parsed Guid rather than the raw argument, so the id comes back in
        // System.Text.Json's standard hyphenated lowercase form whatever casing the client sent.
        return JsonSerializer.Serialize(new { status = "deleted", ruleId = ruleGuid }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// delete_mock_server needs the server id explicitly, even though the session project already
    /// determines which server get_mock_server would return.
    /// </summary>
    [McpServerTool(Name = "delete_mock_server")]
    [Description(
        "Delete the active project's mock server and all its rules. "
        + "Use 'get_mock_server' to find the mock server's public ID. "
        + "Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> DeleteMockServer(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public ID (GUID) of the mock server to delete")] string mockServerId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var msGuid = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));
        
        // The tool issues one command and does no rule cleanup of its own; removing the rules with
        // the server, as the description states, is left to that command.
        var command = new Qualetro.Modules.MockServer.Application.Commands.DeleteMockServer.DeleteMockServerCommand(orgId, msGuid, userId);
        await mediator.Send(command, cancellationToken);
        
        // As with rule deletion, the parsed Guid is echoed back rather than the client's text.
        return JsonSerializer.Serialize(new { status = "deleted", mockServerId = msGuid }, McpToolHelper.JsonOptions);
    }
    
    /// <summary>
    /// Normalises by trimming and upper-casing with the invariant culture, so " Get " maps to
    /// HttpMethodType.Get. Anything outside the seven names, including an empty string, throws
    /// McpContextException listing the allowed values.
    /// </summary>
    private static HttpMethodType ParseHttpMethod(string method)
    {
        return method.Trim().ToUpperInvariant() switch
        {
            "GET" => HttpMethodType.Get,
            "POST" => HttpMethodType.Post,
            "PUT" => HttpMethodType.Put,
            "PATCH" => HttpMethodType.Patch,
            "DELETE" => HttpMethodType.Delete,
            "HEAD" => HttpMethodType.Head,
            "OPTIONS" => HttpMethodType.Options,
            _ => throw new McpContextException($"Invalid HTTP method '{method}'. Allowed values: get, post, put, patch, delete, head, options."),
        };
    }

    // Organization Smart Mock matching rules
    [McpServerTool(Name = "list_org_smart_mock_rules")]
    [Description(
        "List the organization's custom Smart Mock matching rules. They apply to every mock "
        + "server in the organization unless a project overrides them. "
        + "Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ListOrgSmartMockRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Filter by category: person, location, internet, date_time, finance, identifier, media or misc")] string? category = null,
        [Description("Number of rules to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of rules to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Organization tools check organization context instead of project context and never read
        // ProjectPublicId.
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Same clamp as the other list tools: take is held to 1 to 100 and echoed back.
        take = Math.Clamp(take, 1, 100);

        // A null or blank category means no filter; any other value goes through
        // ParseCategoryFilter, so "date_time" and "DateTime" both select
        // MatchingRuleCategory.DateTime.
        var query = new Qualetro.Modules.MockServer.Application.Queries.GetOrgSmartMockRules.GetOrgSmartMockRulesQuery(
            orgId, ParseCategoryFilter(category), skip, take);
        var result = await mediator.Send(query, cancellationToken);
        
        // category is rewritten with ToSnakeCase so the value returned is the spelling the
        // category filter accepts, for example DateTime comes back as "date_time".
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(r => new
            {
                r.Id,
                r.DataType,
                r.ConditionType,
                r.ConditionDetails,
                r.CaseSensitive,
                r.FakerType,
                category = ToSnakeCase(r.Category),
                r.Remark,
                r.IsEnabled,
                r.SortOrder,
            }),
            result.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// list_org_smart_mock_rules, list_org_builtin_rules and get_org_mock_defaults only read, yet
    /// they carry the same org:manage-governance gate as the organization writes.
    /// </summary>
    [McpServerTool(Name = "manage_org_smart_mock_rule")]
    [Description(
        "Create, update, delete or enable/disable an organization-wide custom Smart Mock matching rule. "
        + "action: 'create' (needs conditionDetails, fakerType and category), "
        + "'update' (needs ruleId; omitted fields keep their value), "
        + "'delete' (needs ruleId), 'toggle' (needs ruleId and isEnabled). "
        + "Requires the org:manage-governance permission.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgSmartMockRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete' or 'toggle'")] string action,
        [Description("Public Id (Guid) of the rule. Required for 'update', 'delete' and 'toggle'.")] string? ruleId = null,
        [Description("The field-name pattern to match, e.g. 'email' or '*_at'. Required for 'create'.")] string? conditionDetails = null,
        [Description("How to match: 'exact', 'wildcard' or 'regex'. Defaults to 'exact' on create.")] string? conditionType = null,
        [Description("Restrict to a JSON type: 'any' (default), 'string', 'integer', 'number' or 'boolean'")] string? dataType = null,
        [Description("The faker type to generate, e.g. 'internet.email'. Required for 'create'.")] string? fakerType = null,
        [Description("Category: person, location, internet, date_time, finance, identifier, media or misc. Required for 'create'.")] string? category = null,
        [Description("Match the field name case-sensitively. Defaults to false on create.")] bool? caseSensitive = null,
        [Description("Free-text note explaining the rule")] string? remark = null,
        [Description("Position in the matching order — lower wins. Defaults to 0 on create.")] int? sortOrder = null,
        [Description("Whether the rule applies. Required for 'toggle'.")] bool? isEnabled = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // The action is compared after ToLowerInvariant, so "Create" and "CREATE" behave like
        // "create". Each case block returns or throws, and an unknown action reaches the default.
        switch (action.ToLowerInvariant())
        {
            case "create":
                {
                    // Create fills a default for every optional field: dataType falls back to
                    // MatchingDataType.Any, conditionType to MatchingConditionType.Exact,
                    // caseSensitive to false, remark to an empty string and sortOrder to 0. The
                    // three required texts go through RequiredText with the action name, and the
                    // category text it returns must still parse through ParseCategory.
                    var command = new Qualetro.Modules.MockServer.Application.Commands.CreateOrgSmartMockRule.CreateOrgSmartMockRuleCommand(
                        orgId,
                        ParseDataType(dataType) ?? Qualetro.Modules.MockServer.Domain.Enums.MatchingDataType.Any,
                        ParseConditionType(conditionType) ?? Qualetro.Modules.MockServer.Domain.Enums.MatchingConditionType.Exact,
                        McpToolHelper.RequiredText(conditionDetails, nameof(conditionDetails), "create"),
                        caseSensitive ?? false,
                        McpToolHelper.RequiredText(fakerType, nameof(fakerType), "create"),
                        ParseCategory(McpToolHelper.RequiredText(category, nameof(category), "create")),
                        remark ?? string.Empty,
                        sortOrder ?? 0,
                        userId);
                    var created = await mediator.Send(command, cancellationToken);
                    // Create and update both answer with the small status object built by
                    // SerializeMatchingRule.
                    return SerializeMatchingRule("created", created.Id, created.FakerType, created.IsEnabled);
                }
            case "update":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "update");
                    // The stored rule is loaded first because the update command takes every
                    // field; each argument left null is replaced by the stored value.
                    var existing = await FindOrgRuleAsync(mediator, orgId, ruleGuid, cancellationToken);
                    // Example: with only sortOrder=5 supplied, data type, condition type, details,
                    // case sensitivity, faker type, category and remark are copied from existing
                    // and sortOrder becomes 5. category is tested with "is not null" rather than
                    // ??, so an empty category string still reaches ParseCategory and is rejected
                    // instead of keeping the stored value. remark can be set to an empty string
                    // but not to null.
                    var command = new Qualetro.Modules.MockServer.Application.Commands.UpdateOrgSmartMockRule.UpdateOrgSmartMockRuleCommand(
                        orgId,
                        ruleGuid,
                        ParseDataType(dataType) ?? existing.DataType,
                        ParseConditionType(conditionType) ?? existing.ConditionType,
                        conditionDetails ?? existing.ConditionDetails,
                        caseSensitive ?? existing.CaseSensitive,
                        fakerType ?? existing.FakerType,
                        category is not null ? ParseCategory(category) : existing.Category,
                        remark ?? existing.Remark,
                        sortOrder ?? existing.SortOrder,
                        userId);
                    var updated = await mediator.Send(command, cancellationToken);
                    return SerializeMatchingRule("updated", updated.Id, updated.FakerType, updated.IsEnabled);
                }
            case "delete":
                {
                    // Delete needs only the rule id and, unlike update, does not look the rule up
                    // first, so what an unknown id leads to is up to the command.
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "delete");
                    var command = new Qualetro.Modules.MockServer.Application.Commands.DeleteOrgSmartMockRule.DeleteOrgSmartMockRuleCommand(orgId, ruleGuid, userId);
                    await mediator.Send(command, cancellationToken);
                    return JsonSerializer.Serialize(new { status = "deleted", ruleId = ruleGuid }, McpToolHelper.JsonOptions);
                }
            case "toggle":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "toggle");
                    // ruleId is checked before isEnabled, so a call missing both reports the rule
                    // id first. A null isEnabled is refused because the command needs an explicit
                    // target state.
                    if (isEnabled is null)
                    {
                        throw new McpContextException("isEnabled is required for action 'toggle'.");
                    }
                    var command = new Qualetro.Modules.MockServer.Application.Commands.ToggleOrgSmartMockRule.ToggleOrgSmartMockRuleCommand(orgId, ruleGuid, isEnabled.Value, userId);
                    await mediator.Send(command, cancellationToken);
                    // The reply repeats the requested state, not a state read back from the
                    // command.
                    return JsonSerializer.Serialize(new { status = "toggled", ruleId = ruleGuid, isEnabled = isEnabled.Value }, McpToolHelper.JsonOptions);
                }
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete' or 'toggle'.");
        }
    }

    /// <summary>
    /// Built-in rules come with the organization's overrides applied and are listed without paging;
    /// the query takes only the organization and an optional category.
    /// </summary>
    [McpServerTool(Name = "list_org_builtin_rules")]
    [Description(
        "List the built-in Smart Mock matching rules with the organization's overrides applied. "
        + "hasOrgOverride tells you whether a rule was explicitly turned on or off here, or is "
        + "running on the shipped default. Built-in rules have no id — they are addressed by "
        + "their conditionType, dataType and conditionDetails. "
        + "Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ListOrgBuiltInRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Filter by category: person, location, internet, date_time, finance, identifier, media or misc")] string? category = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var query = new Qualetro.Modules.MockServer.Application.Queries.GetOrgBuiltInRules.GetOrgBuiltInRulesQuery(
            orgId, ParseCategoryFilter(category));
        var result = await mediator.Send(query, cancellationToken);
        
        // RuleKey is returned, but a built-in rule is toggled by its conditionType, dataType and
        // conditionDetails, so those three fields of an item are what manage_org_builtin_rules
        // needs. OverrideCount accompanies TotalCount.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(r => new
            {
                r.RuleKey,
                r.DataType,
                r.ConditionType,
                r.ConditionDetails,
                r.CaseSensitive,
                r.FakerType,
                category = ToSnakeCase(r.Category),
                r.Remark,
                r.SortOrder,
                r.IsEnabled,
                r.HasOrgOverride,
            }),
            result.TotalCount,
            result.OverrideCount,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Both actions address built-in rules by content rather than id; single toggles and batch
    /// toggles go to different commands.
    /// </summary>
    [McpServerTool(Name = "manage_org_builtin_rules")]
    [Description(
        "Enable or disable built-in Smart Mock matching rules for the whole organization. "
        + "action: 'toggle' for one rule (needs conditionType, dataType, conditionDetails and "
        + "isEnabled), 'bulk_toggle' for several (needs rulesJson) — use bulk_toggle to switch "
        + "a whole category at once. "
        + "Take the addressing fields from list_org_builtin_rules; built-in rules have no id. "
        + "Requires the org:manage-governance permission.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgBuiltInRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'toggle' or 'bulk_toggle'")] string action,
        [Description("How the rule matches: 'exact', 'wildcard' or 'regex'. Required for 'toggle'.")] string? conditionType = null,
        [Description("The rule's data type: 'any', 'string', 'integer', 'number' or 'boolean'. Required for 'toggle'.")] string? dataType = null,
        [Description("The rule's field-name pattern. Required for 'toggle'.")] string? conditionDetails = null,
        [Description("Whether the rule applies. Required for 'toggle'.")] bool? isEnabled = null,
        [Description("JSON array for 'bulk_toggle'. Each item: { \"conditionType\": string, \"dataType\": string, \"conditionDetails\": string, \"isEnabled\": bool }.")] string? rulesJson = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        switch (action.ToLowerInvariant())
        {
            case "toggle":
                {
                    // Here isEnabled is checked before the addressing fields, the reverse of the
                    // order used by the custom-rule toggles.
                    if (isEnabled is null)
                    {
                        throw new McpContextException("isEnabled is required for action 'toggle'.");
                    }
                    // ParseConditionType and ParseDataType return null only for null input; given
                    // the text RequiredText passes on, they either yield a value or throw, which
                    // is what the ! and .Value rely on. Example: conditionType "EXACT" and
                    // dataType "ANY" become MatchingConditionType.Exact and MatchingDataType.Any.
                    var command = new Qualetro.Modules.MockServer.Application.Commands.ToggleOrgBuiltInRule.ToggleOrgBuiltInRuleCommand(
                        orgId,
                        ParseConditionType(McpToolHelper.RequiredText(conditionType, nameof(conditionType), "toggle"))!.Value,
                        ParseDataType(McpToolHelper.RequiredText(dataType, nameof(dataType), "toggle"))!.Value,
                        McpToolHelper.RequiredText(conditionDetails, nameof(conditionDetails), "toggle"),
                        isEnabled.Value,
                        userId);
                    await mediator.Send(command, cancellationToken);
                    // A single toggle always reports count 1, so both actions share the status and
                    // count fields; bulk_toggle omits isEnabled because it can differ per item.
                    return JsonSerializer.Serialize(new { status = "toggled", count = 1, isEnabled = isEnabled.Value }, McpToolHelper.JsonOptions);
                }
            case "bulk_toggle":
                {
                    // rulesJson is required text, then parsed and validated in full by
                    // ParseBulkToggleItems before anything is sent, so one bad item rejects the
                    // whole batch and no command is sent.
                    var items = ParseBulkToggleItems(McpToolHelper.RequiredText(rulesJson, nameof(rulesJson), "bulk_toggle"));
                    var command = new Qualetro.Modules.MockServer.Application.Commands.BulkToggleOrgBuiltInRules.BulkToggleOrgBuiltInRulesCommand(orgId, items, userId);
                    await mediator.Send(command, cancellationToken);
                    // count is the number of items parsed from rulesJson, not a figure reported by
                    // the command.
                    return JsonSerializer.Serialize(new { status = "toggled", count = items.Count }, McpToolHelper.JsonOptions);
                }
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'toggle' or 'bulk_toggle'.");
        }
    }

    /// <summary>
    /// Deserialization target for one rulesJson item. Fields are kept as plain strings so enum
    /// parsing and its error messages stay in ParseBulkToggleItems, which still checks each string
    /// field for null before use.
    /// </summary>
    private sealed record BulkToggleItemInput(
        string ConditionType,
        string DataType,
        string ConditionDetails,
        bool IsEnabled);

    /// <summary>
    /// Organization defaults are read without arguments beyond the organization from session or
    /// user.
    /// </summary>
    [McpServerTool(Name = "get_org_mock_defaults")]
    [Description(
        "Read the organization-wide mock server defaults — faker locale, time format, time zone, "
        + "default mock type and whether the built-in matching rules apply. Every project inherits "
        + "these unless update_mock_server overrides them. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> GetOrgMockDefaults(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var query = new Qualetro.Modules.MockServer.Application.Queries.GetOrgMockServerDefaults.GetOrgMockServerDefaultsQuery(orgId);
        var result = await mediator.Send(query, cancellationToken);
        
        // The read shares SerializeOrgDefaults with the update, passing a null status so only the
        // update reply carries "updated".
        return SerializeOrgDefaults(null, result);
    }

    /// <summary>
    /// Organization defaults accept null for every setting, so a caller can change one value
    /// without sending the rest.
    /// </summary>
    [McpServerTool(Name = "update_org_mock_defaults")]
    [Description(
        "Update the organization-wide mock server defaults. Omitted fields keep their current "
        + "value — the command treats null as 'leave alone', so no read is needed first. "
        + "Requires the org:manage-governance permission.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> UpdateOrgMockDefaults(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Faker locale for generated values, e.g. 'en', 'de'")] string? fakerLocale = null,
        [Description("Default format for generated timestamps, e.g. 'iso8601'")] string? defaultTimeFormat = null,
        [Description("Default time zone for generated timestamps, e.g. 'UTC'")] string? defaultTimeZone = null,
        [Description("Default mock type for generated responses")] string? defaultMockType = null,
        [Description("Apply the built-in Smart Mock matching rules organization-wide")] bool? builtInMatchingEnabled = null,
        [Description("Base64 rowVersion from get_org_mock_defaults, for optimistic concurrency")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // Nulls go straight to the command with no prior read, in contrast to UpdateMockServer,
        // which merges against the current record itself. rowVersion is decoded with
        // Convert.FromBase64String, which throws FormatException on malformed input; a null
        // rowVersion sends no concurrency value.
        var command = new Qualetro.Modules.MockServer.Application.Commands.UpdateOrgMockServerDefaults.UpdateOrgMockServerDefaultsCommand(
            orgId, fakerLocale, defaultTimeFormat, defaultTimeZone, defaultMockType, builtInMatchingEnabled, userId,
            rowVersion is null ? null : Convert.FromBase64String(rowVersion));
        var result = await mediator.Send(command, cancellationToken);
        
        // The reply includes the new rowVersion, which is the value to send with the next update.
        return SerializeOrgDefaults("updated", result);
    }

    /// <summary>
    /// Usage is read at organization level; the view argument selects one of three queries and
    /// response shapes.
    /// </summary>
    [McpServerTool(Name = "get_mock_usage")]
    [Description(
        "Read the organization's mock request usage against its plan limit. view 'current' (default) "
        + "returns the running month with the limit and reset date, 'history' the monthly totals, "
        + "'breakdown' the current month split by project. This is what to check when mock requests "
        + "start being rejected. Requires organization context.")]
    public static async Task<string> GetMockUsage(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to read: 'current' (default), 'history' or 'breakdown'")] string view = "current",
        [Description("For view 'history': how many months back. Defaults to 6.")] int months = 6,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // view is matched after lowercasing, and each reply is tagged with its view so a client
        // can tell the three shapes apart.
        switch (view.ToLowerInvariant())
        {
            case "current":
                {
                    // The current view reports used against limit together with IsUnlimited,
                    // Percentage, ResetsAt and Tier.
                    var result = await mediator.Send(new Qualetro.Modules.MockServer.Application.Queries.GetMockUsageCurrent.GetMockUsageCurrentQuery(orgId), cancellationToken);
                    return JsonSerializer.Serialize(new
                    {
                        view = "current",
                        used = result.Used,
                        limit = result.Limit,
                        isUnlimited = result.IsUnlimited,
                        percentage = result.Percentage,
                        resetsAt = result.ResetsAt,
                        tier = result.Tier,
                    }, McpToolHelper.JsonOptions);
                }
            case "history":
                {
                    // months is passed through as given, defaulting to 6; the reply holds one
                    // entry per Year and Month with its RequestCount.
                    var result = await mediator.Send(new Qualetro.Modules.MockServer.Application.Queries.GetMockUsageHistory.GetMockUsageHistoryQuery(orgId, months), cancellationToken);
                    return JsonSerializer.Serialize(new
                    {
                        view = "history",
                        months = result.Months.Select(m => new { m.Year, m.Month, m.RequestCount }),
                    }, McpToolHelper.JsonOptions);
                }
            case "breakdown":
                {
                    // The breakdown splits the running total by project, giving each project's
                    // RequestCount and Percentage next to the organization limit.
                    var result = await mediator.Send(new Qualetro.Modules.MockServer.Application.Queries.GetMockUsageBreakdown.GetMockUsageBreakdownQuery(orgId), cancellationToken);
                    return JsonSerializer.Serialize(new
                    {
                        view = "breakdown",
                        totalUsed = result.TotalUsed,
                        limit = result.Limit,
                        isUnlimited = result.IsUnlimited,
                        projects = result.Projects.Select(p => new { p.ProjectPublicId, p.ProjectName, p.RequestCount, p.Percentage }),
                    }, McpToolHelper.JsonOptions);
                }
            default:
                throw new McpContextException($"Invalid view '{view}'. Use 'current', 'history' or 'breakdown'.");
        }
    }

    /// <summary>
    /// Finds one organization rule by reading the first page of up to 200 rules, with no category
    /// filter, and picking the entry with the given id. A rule not in that page produces
    /// McpContextException pointing at list_org_smart_mock_rules.
    /// </summary>
    private static async Task<Qualetro.Modules.MockServer.Contracts.Dtos.OrgSmartMockMatchingRuleDto> FindOrgRuleAsync(
        IMediator mediator, long orgId, Guid ruleId, CancellationToken ct)
    {
        var query = new Qualetro.Modules.MockServer.Application.Queries.GetOrgSmartMockRules.GetOrgSmartMockRulesQuery(orgId, null, 0, 200);
        var result = await mediator.Send(query, ct);
        return result.Items.FirstOrDefault(r => r.Id == ruleId)
            ?? throw new McpContextException(
                $"Organization Smart Mock rule {ruleId} not found. "
                + "Get valid ids from list_org_smart_mock_rules.");
    }

    /// <summary>
    /// Turns rulesJson into command items in three stages: JSON syntax errors become
    /// McpContextException with the parser message, a null or empty array is rejected, then each
    /// item's text fields are parsed into enums.
    /// </summary>
    private static List<Qualetro.Modules.MockServer.Contracts.Dtos.BulkToggleItem> ParseBulkToggleItems(string json)
    {
        List<BulkToggleItemInput>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<BulkToggleItemInput>>(json, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            // Only JsonException is translated; its message is appended so the client sees where
            // parsing failed.
            throw new McpContextException($"Invalid rulesJson: could not parse as a JSON array of rule items. {ex.Message}");
        }

        // The text "null" deserializes to a null list and "[]" to an empty one; both are refused
        // here.
        if (items is null || items.Count == 0)
        {
            throw new McpContextException("Invalid rulesJson: expected a non-empty JSON array of rule items.");
        }

        // The parsers return null only for a missing value, so each ?? throw turns an absent field
        // into a per-field message, while a present but unknown value is rejected inside the
        // parser with the allowed names. ToList runs the Select eagerly, so every item is
        // validated before the list is returned. Example: an item with "exact" and "any" becomes
        // MatchingConditionType.Exact and MatchingDataType.Any.
        return items.Select(i => new Qualetro.Modules.MockServer.Contracts.Dtos.BulkToggleItem(
            ParseConditionType(i.ConditionType)
                ?? throw new McpContextException("Every rulesJson item needs a conditionType."),
            ParseDataType(i.DataType)
                ?? throw new McpContextException("Every rulesJson item needs a dataType."),
            i.ConditionDetails
                ?? throw new McpContextException("Every rulesJson item needs conditionDetails."),
            i.IsEnabled)).ToList();
    }

    /// <summary>
    /// Builds the shared reply for reading and updating organization defaults; status is null on
    /// reads. rowVersion is included so the caller can send it back to update_org_mock_defaults.
    /// </summary>
    private static string SerializeOrgDefaults(string? status, Qualetro.Modules.MockServer.Contracts.Dtos.OrgMockServerDefaultsDto defaults) =>
        JsonSerializer.Serialize(new
        {
            status,
            id = defaults.Id,
            fakerLocale = defaults.FakerLocale,
            defaultTimeFormat = defaults.DefaultTimeFormat,
            defaultTimeZone = defaults.DefaultTimeZone,
            defaultMockType = defaults.DefaultMockType,
            builtInMatchingEnabled = defaults.BuiltInMatchingEnabled,
            rowVersion = defaults.RowVersion,
            modifiedAt = defaults.ModifiedAt,
        }, McpToolHelper.JsonOptions);

    /// <summary>
    /// The server to update is the session project's server; the tool takes no server id and
    /// resolves it by reading the server first.
    /// </summary>
    [McpServerTool(Name = "update_mock_server")]
    [Description(
        "Update the mock server of the active project: name, active flag, proxy mode, CORS and the "
        + "Smart Mock defaults. Omit a field to keep its current value — the tool reads the server first. "
        + "Use the reset* flags to drop a per-project override so the setting follows the "
        + "organization default again; omitting a value can only keep it, never inherit it. "
        + "Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> UpdateMockServer(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        IConfiguration configuration,
        [Description("New display name for the mock server")] string? name = null,
        [Description("Whether the mock server answers requests at all")] bool? isActive = null,
        [Description("Forward unmatched requests to this URL instead of returning 404")] string? proxyTargetUrl = null,
        [Description("Enable proxy mode for unmatched requests")] bool? proxyModeEnabled = null,
        [Description("Send CORS headers on mock responses")] bool? corsEnabled = null,
        [Description("Comma-separated allowed origins for CORS. Empty string allows all.")] string? allowedOrigins = null,
        [Description("Faker locale for generated values, e.g. 'en', 'de'")] string? fakerLocale = null,
        [Description("Default format for generated timestamps, e.g. 'iso8601'")] string? defaultTimeFormat = null,
        [Description("Default time zone for generated timestamps, e.g. 'UTC'")] string? defaultTimeZone = null,
        [Description("Default mock type for generated responses")] string? defaultMockType = null,
        [Description("Apply the built-in Smart Mock matching rules on this server")] bool? builtInMatchingEnabled = null,
        [Description("Require the access token on every mock request")] bool? requireToken = null,
        [Description("Comma-separated settings to reset to the organization default: 'faker_locale', 'time_format', 'time_zone', 'mock_type', 'built_in_matching'")] string? resetToOrgDefault = null,
        [Description("Base64 rowVersion from get_mock_server, for optimistic concurrency")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // The current server is read first, both to obtain its Id, which the command needs but the
        // tool does not take as an argument, and to supply every omitted field. A project without
        // a server fails here, before the reset flags are parsed.
        var current = await mediator.Send(
            new Qualetro.Modules.MockServer.Application.Queries.GetMockServerByProject.GetMockServerByProjectQuery(
                orgId, session.ProjectPublicId!.Value, GetMockPublicHost(configuration)),
            cancellationToken)
            ?? throw new McpContextException("No mock server exists for this project. Use 'create_mock_server' first.");

        // Reset names are validated before the command is built, so one unknown name rejects the
        // whole update.
        var resets = ParseResetFlags(resetToOrgDefault);

        // Each omitted argument falls back to the value just read, and since ?? keeps the stored
        // value on null, omission cannot clear a field such as ProxyTargetUrl. For the Smart Mock
        // settings the override properties are passed back, not the effective FakerLocale,
        // DefaultTimeFormat and similar values get_mock_server returns. Example: fakerLocale
        // omitted with resetToOrgDefault "faker_locale" sends current.FakerLocaleOverride plus a
        // true reset flag.
        var command = new Qualetro.Modules.MockServer.Application.Commands.UpdateMockServer.UpdateMockServerCommand(
            orgId,
            current.Id,
            name ?? current.Name,
            isActive ?? current.IsActive,
            proxyTargetUrl ?? current.ProxyTargetUrl,
            proxyModeEnabled ?? current.ProxyModeEnabled,
            corsEnabled ?? current.CorsEnabled,
            allowedOrigins ?? current.AllowedOrigins,
            fakerLocale ?? current.FakerLocaleOverride,
            defaultTimeFormat ?? current.DefaultTimeFormatOverride,
            defaultTimeZone ?? current.DefaultTimeZoneOverride,
            defaultMockType ?? current.DefaultMockTypeOverride,
            builtInMatchingEnabled ?? current.BuiltInMatchingEnabledOverride,
            requireToken ?? current.RequireToken,
            resets.Contains("faker_locale"),
            resets.Contains("time_format"),
            resets.Contains("time_zone"),
            resets.Contains("mock_type"),
            resets.Contains("built_in_matching"),
            userId,
            rowVersion is null ? null : Convert.FromBase64String(rowVersion));

        // The reply carries the new RowVersion for a following update.
        var updated = await mediator.Send(command, cancellationToken);

        return JsonSerializer.Serialize(new
        {
            status = "updated",
            updated.Id,
            updated.Name,
            updated.IsActive,
            updated.MockUrl,
            updated.RowVersion,
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "regenerate_mock_server_token")]
    [Description(
        "Issue a new access token for the mock server of the active project and return it. "
        + "The old token stops working immediately — every client that sends it starts failing. "
        + "Only relevant while requireToken is on. Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> RegenerateMockServerToken(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        IConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // The command is addressed by project rather than by server id and, like get_mock_server,
        // receives the configured public host.
        var command = new Qualetro.Modules.MockServer.Application.Commands.RegenerateMockServerToken.RegenerateMockServerTokenCommand(
            orgId, userId, session.ProjectPublicId!.Value, GetMockPublicHost(configuration));
        // A null result means the project has no server and is turned into McpContextException.
        var result = await mediator.Send(command, cancellationToken)
            ?? throw new McpContextException("No mock server exists for this project. Use 'create_mock_server' first.");

        // This is the only reply in the class that contains an access token; get_mock_server never
        // includes it.
        return JsonSerializer.Serialize(new
        {
            status = "regenerated",
            result.Id,
            result.MockUrl,
            result.RequireToken,
            accessToken = result.AccessToken,
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Log clearing is addressed by server id and returns only a status, not how many logs were
    /// removed.
    /// </summary>
    [McpServerTool(Name = "clear_request_logs")]
    [Description(
        "Delete ALL request logs of a mock server. Cannot be undone — do this before a clean "
        + "test run, not while investigating. Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> ClearRequestLogs(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock server")] string mockServerId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var msGuid = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));

        // The command takes only organization and server id; unlike the other write tools, no user
        // id is resolved or passed.
        await mediator.Send(new ClearRequestLogsCommand(orgId, msGuid), cancellationToken);

        return JsonSerializer.Serialize(new { status = "cleared", mockServerId = msGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Parses the comma-separated reset list into lowercase names checked against five known ones.
    /// Example: " Faker_Locale , time_zone,,time_zone" is split with empty entries dropped and
    /// entries trimmed, then lowercased and de-duplicated to faker_locale and time_zone; "locale"
    /// throws McpContextException naming it. Null, empty or whitespace yields an empty set, so
    /// every reset flag becomes false.
    /// </summary>
    private static HashSet<string> ParseResetFlags(string? value)
    {
        var valid = new[] { "faker_locale", "time_format", "time_zone", "mock_type", "built_in_matching" };

        if (string.IsNullOrWhiteSpace(value))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // Lowercasing before the set is built makes matching case-insensitive while the set itself
        // compares ordinally.
        var requested = value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => f.ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);

        // Except uses the default string comparer, which is ordinal, against the lowercase names
        // in valid; every unknown entry is collected so one error lists them all.
        var unknown = requested.Except(valid).ToList();
        if (unknown.Count > 0)
        {
            throw new McpContextException(
                $"Invalid resetToOrgDefault value(s) '{string.Join(", ", unknown)}'. " +
                $"Valid values: {string.Join(", ", valid)}.");
        }

        return requested;
    }

    /// <summary>
    /// Six maintenance actions share one tool; each case reads only the arguments its action needs
    /// and ignores the rest.
    /// </summary>
    [McpServerTool(Name = "manage_mock_rule_ops")]
    [Description(
        "Maintenance operations on existing mock rules. "
        + "action: 'reorder' (rulePublicIds in the new priority order, needs mockServerId), "
        + "'regenerate' (re-generate one rule's response body from the spec, needs ruleId; set "
        + "previewOnly to compare old and new without saving), 'reset_state' (clear a stateful "
        + "rule's stored state, needs ruleId), 'sync_from_spec' (re-pin one rule to the latest "
        + "published spec version, needs ruleId), 'bulk_delete' (needs mockServerId and "
        + "rulePublicIds), 'bulk_regenerate' (re-generate every regenerable rule of the project). "
        + "Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> ManageMockRuleOps(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'reorder', 'regenerate', 'reset_state', 'sync_from_spec', 'bulk_delete' or 'bulk_regenerate'")] string action,
        [Description("Public Id (Guid) of a single mock rule. Required for 'regenerate', 'reset_state' and 'sync_from_spec'.")] string? ruleId = null,
        [Description("Public Id (Guid) of the mock server. Required for 'reorder' and 'bulk_delete'.")] string? mockServerId = null,
        [Description("Comma-separated mock rule Ids. Required for 'reorder' (in the desired order) and 'bulk_delete'.")] string? rulePublicIds = null,
        [Description("For 'regenerate': return the old and new body without saving. Defaults to false.")] bool previewOnly = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // The action is lowercased before matching, and every case returns or throws.
        switch (action.ToLowerInvariant())
        {
            case "reorder":
                {
                    // Reorder takes the full ordered id list for one server; the position of each
                    // id in rulePublicIds is its new order. The reported count is the number of
                    // ids parsed, not a figure from the command.
                    var msGuid = McpToolHelper.RequiredGuid(mockServerId, nameof(mockServerId), "reorder");
                    var ids = McpToolHelper.ParseGuidList(
                        McpToolHelper.RequiredText(rulePublicIds, nameof(rulePublicIds), "reorder"), nameof(rulePublicIds));
                    await mediator.Send(new ReorderMockRulesCommand(orgId, msGuid, ids, userId), cancellationToken);
                    return JsonSerializer.Serialize(new { status = "reordered", rules = ids.Count }, McpToolHelper.JsonOptions);
                }
            case "regenerate":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "regenerate");
                    // previewOnly goes to the command; the status label reflects the requested
                    // flag while applied reports the command's own answer, and old and new bodies
                    // are returned either way.
                    var regen = await mediator.Send(new RegenerateMockRuleCommand(orgId, ruleGuid, previewOnly, userId), cancellationToken);
                    return JsonSerializer.Serialize(new
                    {
                        status = previewOnly ? "preview" : "regenerated",
                        ruleId = ruleGuid,
                        applied = regen.Applied,
                        oldBody = regen.OldBody,
                        newBody = regen.NewBody,
                    }, McpToolHelper.JsonOptions);
                }
            case "reset_state":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "reset_state");
                    // The command returns a bool: true maps to "reset", false to "noState" for a
                    // rule that had nothing stored.
                    var hadState = await mediator.Send(new ResetMockRuleStateCommand(orgId, ruleGuid), cancellationToken);
                    return JsonSerializer.Serialize(new { status = hadState ? "reset" : "noState", ruleId = ruleGuid }, McpToolHelper.JsonOptions);
                }
            case "sync_from_spec":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "sync_from_spec");
                    // The reply reports the version number the rule is now pinned to.
                    var result = await mediator.Send(new SyncMockRuleFromSpecCommand(orgId, ruleGuid, userId), cancellationToken);
                    return JsonSerializer.Serialize(new { status = "synced", ruleId = ruleGuid, syncedToVersion = result.SyncedToVersionNumber }, McpToolHelper.JsonOptions);
                }
            case "bulk_delete":
                {
                    var msGuid = McpToolHelper.RequiredGuid(mockServerId, nameof(mockServerId), "bulk_delete");
                    var ids = McpToolHelper.ParseGuidList(
                        McpToolHelper.RequiredText(rulePublicIds, nameof(rulePublicIds), "bulk_delete"), nameof(rulePublicIds));
                    // bulk_delete reports the count returned by the command rather than the number
                    // of ids supplied.
                    var deleted = await mediator.Send(new BulkDeleteMockRulesCommand(orgId, msGuid, ids, userId), cancellationToken);
                    return JsonSerializer.Serialize(new { status = "deleted", count = deleted }, McpToolHelper.JsonOptions);
                }
            case "bulk_regenerate":
                {
                    // bulk_regenerate works on the whole session project and ignores ruleId,
                    // mockServerId and rulePublicIds; it reports regenerable, regenerated and
                    // skipped totals.
                    var result = await mediator.Send(new BulkRegenerateMockRulesCommand(orgId, session.ProjectPublicId!.Value, userId), cancellationToken);
                    return JsonSerializer.Serialize(new { status = "regenerated", totalRegenerable = result.TotalRegenerable, rulesRegenerated = result.RulesRegenerated, rulesSkipped = result.RulesSkipped }, McpToolHelper.JsonOptions);
                }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'reorder', 'regenerate', 'reset_state', 'sync_from_spec', 'bulk_delete' or 'bulk_regenerate'.");
        }
    }

    [McpServerTool(Name = "get_mock_rule_diagnostics")]
    [Description(
        "Inspect one mock rule. view 'drift' (default) compares the rule against the latest "
        + "published spec version and lists what changed since it was pinned; view 'state' "
        + "returns the stored state of a stateful rule. Requires project context.")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> GetMockRuleDiagnostics(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock rule")] string ruleId,
        [Description("What to inspect: 'drift' (default) or 'state'")] string view = "drift",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // ruleId is converted before the view is examined, so both views work on the same parsed
        // id.
        var ruleGuid = McpToolHelper.ParseGuid(ruleId, nameof(ruleId));

        switch (view.ToLowerInvariant())
        {
            case "drift":
                {
                    // Drift reports the pinned and latest published version numbers and lists each
                    // changed path with its change type and old and new values.
                    var drift = await mediator.Send(new CheckMockRuleDriftQuery(orgId, ruleGuid), cancellationToken);

                    return JsonSerializer.Serialize(new
                    {
                        view = "drift",
                        hasDrift = drift.HasDrift,
                        pinnedVersion = drift.PinnedVersionNumber,
                        latestVersion = drift.LatestPublishedVersionNumber,
                        changes = drift.Changes.Select(c => new { c.Path, c.ChangeType, c.OldValue, c.NewValue }),
                    }, McpToolHelper.JsonOptions);
                }
            case "state":
                {
                    // isStateful is the rule's own flag; a rule that is not stateful still has an
                    // (empty) state map.
                    var rule = await mediator.Send(new Qualetro.Modules.MockServer.Application.Queries.GetMockRuleById.GetMockRuleByIdQuery(orgId, ruleGuid), cancellationToken);
                    // The two reads are separate sends; the rule read contributes only IsStateful,
                    // and the state query's result is serialized as is.
                    var state = await mediator.Send(new GetMockRuleStateQuery(orgId, ruleGuid), cancellationToken);
                    return JsonSerializer.Serialize(new { view = "state", isStateful = rule.IsStateful, state }, McpToolHelper.JsonOptions);
                }
            default:
                throw new McpContextException($"Invalid view '{view}'. Use 'drift' or 'state'.");
        }
    }

    [McpServerTool(Name = "preview_smart_mock")]
    [Description(
        "Render a response body template with its {{faker.*}} placeholders replaced by generated "
        + "values, using the active project's Smart Mock settings. Use this to check a template "
        + "before saving it on a rule. Requires project context.")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> PreviewSmartMock(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The response body template containing {{faker.*}} placeholders")] string responseBody,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Rendering uses the project from the session rather than a mock server id, and only the
        // rendered body is returned.
        var result = await mediator.Send(
            new PreviewSmartMockQuery(orgId, session.ProjectPublicId!.Value, responseBody),
            cancellationToken);

        return JsonSerializer.Serialize(new { renderedBody = result.RenderedBody }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "list_smart_mock_matching_rules")]
    [Description(
        "List the Smart Mock matching rules of one mock server — the rules that decide which faker "
        + "value a field name gets. Includes the built-in catalog unless you filter it out. "
        + "Requires project context.")]
    [RequireMcpPermission("mock-server:read")]
    public static async Task<string> ListSmartMockMatchingRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the mock server")] string mockServerId,
        [Description("true for built-in rules only, false for custom rules only. Omit for both.")] bool? isBuiltIn = null,
        [Description("Filter by category: person, location, internet, date_time, finance, identifier, media or misc")] string? category = null,
        [Description("Number of rules to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of rules to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var msGuid = McpToolHelper.ParseGuid(mockServerId, nameof(mockServerId));
        take = Math.Clamp(take, 1, 100);

        // isBuiltIn passes straight through: null lists both kinds, true only built-in rules,
        // false only custom ones.
        var result = await mediator.Send(
            new GetSmartMockMatchingRulesQuery(orgId, msGuid, isBuiltIn, ParseCategoryFilter(category), skip, take),
            cancellationToken);

        // Apart from IsBuiltIn, items carry the same fields as the organization listing, including
        // the snake-case category.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(r => new
            {
                r.Id,
                r.DataType,
                r.ConditionType,
                r.ConditionDetails,
                r.CaseSensitive,
                r.FakerType,
                category = ToSnakeCase(r.Category),
                r.Remark,
                r.IsBuiltIn,
                r.IsEnabled,
                r.SortOrder,
            }),
            result.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "manage_smart_mock_matching_rule")]
    [Description(
        "Create, update, delete or enable/disable a custom Smart Mock matching rule on ONE mock "
        + "server. Built-in rules cannot be edited here — toggle them organization-wide with "
        + "manage_org_builtin_rules. "
        + "action: 'create' (needs mockServerId, conditionDetails, fakerType and category), "
        + "'update' (needs ruleId; omitted fields keep their value), "
        + "'delete' (needs ruleId), 'toggle' (needs ruleId and isEnabled). Requires project context.")]
    [RequireMcpPermission("mock-server:manage")]
    public static async Task<string> ManageSmartMockMatchingRule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete' or 'toggle'")] string action,
        [Description("Public Id (Guid) of the mock server. Required for 'create' and for reading the current state on 'update'.")] string? mockServerId = null,
        [Description("Public Id (Guid) of the matching rule. Required for 'update', 'delete' and 'toggle'.")] string? ruleId = null,
        [Description("The field-name pattern to match, e.g. 'email' or '*_at'. Required for 'create'.")] string? conditionDetails = null,
        [Description("How to match: 'exact', 'wildcard' or 'regex'. Defaults to 'exact' on create.")] string? conditionType = null,
        [Description("Restrict to a JSON type: 'any' (default), 'string', 'integer', 'number' or 'boolean'")] string? dataType = null,
        [Description("The faker type to generate, e.g. 'internet.email'. Required for 'create'.")] string? fakerType = null,
        [Description("Category: person, location, internet, date_time, finance, identifier, media or misc. Required for 'create'.")] string? category = null,
        [Description("Match the field name case-sensitively. Defaults to false on create.")] bool? caseSensitive = null,
        [Description("Free-text note explaining the rule")] string? remark = null,
        [Description("Position in the matching order — lower wins. Defaults to 0 on create.")] int? sortOrder = null,
        [Description("Whether the rule applies. Required for 'toggle'.")] bool? isEnabled = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        switch (action.ToLowerInvariant())
        {
            case "create":
                {
                    // Create needs mockServerId to place the new rule; its defaults match the
                    // organization create: Any, Exact, not case-sensitive, empty remark and
                    // sortOrder 0.
                    var msGuid = McpToolHelper.RequiredGuid(mockServerId, nameof(mockServerId), "create");
                    var created = await mediator.Send(
                        new CreateSmartMockMatchingRuleCommand(
                            orgId,
                            msGuid,
                            ParseDataType(dataType) ?? Qualetro.Modules.MockServer.Domain.Enums.MatchingDataType.Any,
                            ParseConditionType(conditionType) ?? Qualetro.Modules.MockServer.Domain.Enums.MatchingConditionType.Exact,
                            McpToolHelper.RequiredText(conditionDetails, nameof(conditionDetails), "create"),
                            caseSensitive ?? false,
                            McpToolHelper.RequiredText(fakerType, nameof(fakerType), "create"),
                            ParseCategory(McpToolHelper.RequiredText(category, nameof(category), "create")),
                            remark ?? string.Empty,
                            sortOrder ?? 0,
                            userId),
                        cancellationToken);
                    return SerializeMatchingRule("created", created.Id, created.FakerType, created.IsEnabled);
                }
            case "update":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "update");
                    // Update needs mockServerId as well as ruleId because the stored values are
                    // found by listing that server's custom rules; delete and toggle address the
                    // rule by id alone.
                    var msGuid = McpToolHelper.RequiredGuid(mockServerId, nameof(mockServerId), "update");
                    var existing = await FindMatchingRuleAsync(mediator, orgId, msGuid, ruleGuid, cancellationToken);

                    // Same merge as the organization update: each null argument keeps the stored
                    // value, an empty category string is parsed and rejected, and the mock server
                    // id used for the lookup is not part of the command.
                    var command = new UpdateSmartMockMatchingRuleCommand(
                        orgId,
                        ruleGuid,
                        ParseDataType(dataType) ?? existing.DataType,
                        ParseConditionType(conditionType) ?? existing.ConditionType,
                        conditionDetails ?? existing.ConditionDetails,
                        caseSensitive ?? existing.CaseSensitive,
                        fakerType ?? existing.FakerType,
                        category is not null ? ParseCategory(category) : existing.Category,
                        remark ?? existing.Remark,
                        sortOrder ?? existing.SortOrder,
                        userId);
                    var updated = await mediator.Send(command, cancellationToken);
                    return SerializeMatchingRule("updated", updated.Id, updated.FakerType, updated.IsEnabled);
                }
            case "delete":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "delete");
                    await mediator.Send(new DeleteSmartMockMatchingRuleCommand(orgId, ruleGuid, userId), cancellationToken);
                    return JsonSerializer.Serialize(new { status = "deleted", ruleId = ruleGuid }, McpToolHelper.JsonOptions);
                }
            case "toggle":
                {
                    var ruleGuid = McpToolHelper.RequiredGuid(ruleId, nameof(ruleId), "toggle");
                    // As in the organization toggle, ruleId is checked first and a null isEnabled
                    // is refused before any command is sent.
                    if (isEnabled is null)
                    {
                        throw new McpContextException("isEnabled is required for action 'toggle'.");
                    }
                    await mediator.Send(new ToggleSmartMockMatchingRuleCommand(orgId, ruleGuid, isEnabled.Value, userId), cancellationToken);
                    return JsonSerializer.Serialize(new { status = "toggled", ruleId = ruleGuid, isEnabled = isEnabled.Value }, McpToolHelper.JsonOptions);
                }
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete' or 'toggle'.");
        }
    }

    /// <summary>
    /// Loads the first 200 custom rules of the server, with isBuiltIn false and no category, and
    /// picks the one with the given id. Because built-in rules are filtered out, a built-in rule id
    /// ends in the not-found error, so built-in rules never reach this update path.
    /// </summary>
    private static async Task<SmartMockMatchingRuleDto> FindMatchingRuleAsync(
        IMediator mediator, long orgId, Guid mockServerId, Guid ruleId, CancellationToken ct)
    {
        var all = await mediator.Send(
            new GetSmartMockMatchingRulesQuery(orgId, mockServerId, false, null, 0, 200), ct);
        return all.Items.FirstOrDefault(r => r.Id == ruleId)
            ?? throw new McpContextException(
                $"Custom matching rule {ruleId} not found on this mock server. "
                + "Get valid ids from list_smart_mock_matching_rules.");
    }

    /// <summary>
    /// Shared reply for custom-rule create and update at both server and organization level,
    /// carrying the rule id, faker type and enabled flag.
    /// </summary>
    private static string SerializeMatchingRule(string status, Guid id, string fakerType, bool isEnabled) =>
        JsonSerializer.Serialize(new { status, id, fakerType, isEnabled }, McpToolHelper.JsonOptions);

    /// <summary>Parses a dataType argument. Null means the caller did not supply one.</summary>
    internal static MatchingDataType? ParseDataType(string? value)
    {
        // Null stays null so callers can apply a default on create or keep the stored value on
        // update. A non-null value, including an empty string, must name an enum member ignoring
        // case, for example "ANY" gives MatchingDataType.Any; otherwise McpContextException lists
        // the allowed names.
        if (value is null)
        {
            return null;
        }
        return Enum.TryParse<MatchingDataType>(value, ignoreCase: true, out var parsed)
            ? parsed
            : throw new McpContextException($"Invalid dataType '{value}'. Use 'any', 'string', 'integer', 'number' or 'boolean'.");
    }

    /// <summary>Parses a conditionType argument. Null means the caller did not supply one.</summary>
    internal static MatchingConditionType? ParseConditionType(string? value)
    {
        // Same pattern as ParseDataType: "exact" in any casing gives MatchingConditionType.Exact,
        // and blank text is not treated as missing but rejected.
        if (value is null)
        {
            return null;
        }
        return Enum.TryParse<MatchingConditionType>(value, ignoreCase: true, out var parsed)
            ? parsed
            : throw new McpContextException($"Invalid conditionType '{value}'. Use 'exact', 'wildcard' or 'regex'.");
    }

    /// <summary>
    /// Parses a required category argument. The underscore spelling is the one returned to
    /// clients, so it is stripped before matching the enum.
    /// </summary>
    internal static MatchingRuleCategory ParseCategory(string value) =>
        ParseCategoryFilter(value)
        ?? throw new McpContextException("category must not be empty.");

    /// <summary>
    /// Parses an optional category filter. Null and blank mean the caller did not filter, so
    /// both are accepted as "no filter" — unlike <see cref="ParseCategory"/>, where the
    /// category is required and a blank value is an error.
    /// </summary>
    internal static MatchingRuleCategory? ParseCategoryFilter(string? value)
    {
        // Blank counts as no filter here, unlike ParseDataType and ParseConditionType, which treat
        // only null as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Underscores are removed before the case-insensitive enum match, so "date_time" becomes
        // "datetime" and parses to MatchingRuleCategory.DateTime; an unmatched value throws with
        // the accepted spellings.
        return Enum.TryParse<MatchingRuleCategory>(value.Replace("_", string.Empty), ignoreCase: true, out var parsed)
            ? parsed
            : throw new McpContextException(
                $"Invalid category '{value}'. Use 'person', 'location', 'internet', 'date_time', 'finance', 'identifier', 'media' or 'misc'.");
    }

    /// <summary>MatchingRuleCategory.DateTime serialises as 'date_time'; everything else is a plain lowercase name.</summary>
    internal static string ToSnakeCase(MatchingRuleCategory category) =>
        category == MatchingRuleCategory.DateTime ? "date_time" : category.ToString().ToLowerInvariant();
}
