/*
 * Exposes API-governance operations as MCP tools: linting a specification, listing organization
 * style-guide rules, resolving header policies for an endpoint, reading and setting a
 * specification's versioning strategy, and classifying changes between two versions. Each tool
 * follows the same path: it looks up the session from the server and session store, checks that
 * the session has the context it needs, gathers the organization id, user id and parsed GUIDs it
 * needs, sends one MediatR query or command, and serializes the result to JSON with the shared
 * helper options. The class has no fields, so all state lives in the session store and the
 * injected services. Only the versioning setter converts string arguments to enums, using the two
 * private parsers at the end.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Commands.SetVersioningStrategy;
using Qualetro.Modules.ApiDesign.Application.Queries.ClassifyVersionChanges;
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecStyleGuide;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideRules;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResolvedHeadersForEndpoint;
using Qualetro.Modules.ApiDesign.Application.Queries.GetVersioningStrategy;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;
using MediatR;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Every tool method is static and gets its dependencies as parameters, so no instance of this
/// class holds data between calls.
/// </summary>
[McpServerToolType]
public class GovernanceTools
{
    /// <summary>
    /// Needs only specs:read; the report returned by the query is serialized without any regrouping
    /// here, so the grouping by severity comes from the query result itself.
    /// </summary>
    [McpServerTool(Name = "lint_spec"), Description("Validate an API specification against style guide rules. Returns violations grouped by severity (error, warning, info) with rule details and affected paths. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> LintSpec(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification to lint")] string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This check runs before ProjectPublicId!.Value is read below; the ! only silences the
        // compiler's nullability warning and adds no runtime check of its own.
        session.RequireProjectContext();
        // The session's organization wins; because ?? short-circuits, GetRequiredOrganizationId is
        // called only when the session carries no organization id.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The parameter name goes along with the raw text, so a bad value can be tied to the
        // argument that supplied it.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // The organization, the session's project and the parsed spec id together identify the
        // specification to validate.
        var report = await mediator.Send(
            new ValidateSpecStyleGuideQuery(orgId, session.ProjectPublicId!.Value, specGuid),
            cancellationToken);

        return JsonSerializer.Serialize(report, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike the other tools, this one needs only organization context and the
    /// org:manage-governance permission, and it sends no project id.
    /// </summary>
    [McpServerTool(Name = "get_style_guide_rules"), Description("Get all available style guide rules with their effective severity at the organization level. Includes built-in rules and custom rules. Use list_project_style_guide_rules for how they resolve inside one project. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> GetStyleGuideRules(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var rules = await mediator.Send(
            new GetOrgStyleGuideRulesQuery(orgId), cancellationToken);

        // The rules are wrapped in an anonymous object with their count; for example, a list of 12
        // rules gives TotalCount 12, and an empty list gives an empty rules array with TotalCount
        // 0.
        return JsonSerializer.Serialize(new { rules, TotalCount = rules.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_header_policies"), Description("Get resolved headers for an endpoint, showing the full cascade of header policies (organization → project → specification). Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetHeaderPolicies(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the endpoint")] string endpointId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // This tool sends no organization id; the query gets the project, spec and endpoint ids
        // plus the calling user's id.
        var userId = currentUser.GetRequiredUserId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // Both ids are parsed before anything is sent, so a malformed endpointId stops the call
        // without any query reaching the mediator.
        var endpointGuid = McpToolHelper.ParseGuid(endpointId, nameof(endpointId));

        var result = await mediator.Send(
            new GetResolvedHeadersForEndpointQuery(
                session.ProjectPublicId!.Value, specGuid, endpointGuid, userId),
            cancellationToken);

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_versioning_strategy"), Description("Get the versioning strategy configured for an API specification, including version aliases. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetVersioningStrategy(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // Both the user id and the organization id are resolved here and passed to the query
        // together with the project and spec ids.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        var result = await mediator.Send(
            new GetVersioningStrategyQuery(orgId, session.ProjectPublicId!.Value, specGuid, userId),
            cancellationToken);

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Writing requires specs:write, while the other tools in this class that read specifications
    /// require only specs:read.
    /// </summary>
    [McpServerTool(Name = "set_versioning_strategy"), Description("Set or update the versioning strategy for an API specification. Defines how API versions are transmitted (URL path, header, query param, content negotiation). Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> SetVersioningStrategy(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Strategy type: 'urlPath', 'header', 'queryParam', or 'contentNegotiation'")] string strategyType,
        [Description("Parameter name for the version (e.g., 'v' for URL path, 'Api-Version' for header, 'api-version' for query)")] string parameterName,
        [Description("URL pattern for urlPath strategy (e.g., '/v{major}'). Only required for urlPath.")] string? urlPattern = null,
        [Description("Default behavior when no version is specified: 'latest' (default), 'specific', or 'requireExplicit'")] string? defaultBehavior = "latest",
        [Description("If true, reject requests without explicit version identifier (default false)")] bool strictMode = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // The strings are converted before the command is built, so an unrecognized strategy or
        // behavior throws and no command is sent.
        var parsedStrategy = ParseVersioningStrategyType(strategyType);
        // The parameter already defaults to "latest", but a caller can still pass null explicitly;
        // the ?? maps that case to "latest" too.
        var parsedBehavior = ParseDefaultVersionBehavior(defaultBehavior ?? "latest");

        // parameterName and urlPattern pass through unchanged, including a null urlPattern,
        // whichever strategy was chosen.
        var result = await mediator.Send(
            new SetVersioningStrategyCommand(
                orgId, session.ProjectPublicId!.Value, specGuid,
                parsedStrategy, parameterName, urlPattern, parsedBehavior, strictMode, userId),
            cancellationToken);

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_breaking_changes"), Description("Identify and classify breaking changes between two specification versions. Returns changes classified as Breaking, NonBreaking, or Deprecated with migration hints. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetBreakingChanges(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Public ID (GUID) of the source (older) version")] string sourceVersionId,
        [Description("Public ID (GUID) of the target (newer) version")] string targetVersionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var sourceGuid = McpToolHelper.ParseGuid(sourceVersionId, nameof(sourceVersionId));
        // The source and target ids are passed in the order given; nothing here checks that the
        // source is the older version.
        var targetGuid = McpToolHelper.ParseGuid(targetVersionId, nameof(targetVersionId));

        var result = await mediator.Send(
            new ClassifyVersionChangesQuery(
                orgId, session.ProjectPublicId!.Value, specGuid,
                sourceGuid, targetGuid, userId),
            cancellationToken);

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Matching is case-insensitive because the input is lowered first, and both camelCase and
    /// snake_case spellings are accepted: "URL_Path" becomes "url_path" and maps to UrlPath. Other
    /// spellings, such as "url-path", fall through to the exception.
    /// </summary>
    private static VersioningStrategyType ParseVersioningStrategyType(string value) =>
        value.ToLowerInvariant() switch
        {
            "urlpath" or "url_path" => VersioningStrategyType.UrlPath,
            "header" => VersioningStrategyType.Header,
            "queryparam" or "query_param" => VersioningStrategyType.QueryParam,
            "contentnegotiation" or "content_negotiation" => VersioningStrategyType.ContentNegotiation,
            _ => throw new McpContextException($"Invalid strategyType '{value}'. Use 'urlPath', 'header', 'queryParam', or 'contentNegotiation'.")
        };

    /// <summary>
    /// Works the same way as the strategy parser: "RequireExplicit" lowers to "requireexplicit" and
    /// maps to RequireExplicit, while any unlisted value throws McpContextException with the
    /// accepted spellings.
    /// </summary>
    private static DefaultVersionBehavior ParseDefaultVersionBehavior(string value) =>
        value.ToLowerInvariant() switch
        {
            "latest" => DefaultVersionBehavior.Latest,
            "specific" => DefaultVersionBehavior.Specific,
            "requireexplicit" or "require_explicit" => DefaultVersionBehavior.RequireExplicit,
            _ => throw new McpContextException($"Invalid defaultBehavior '{value}'. Use 'latest', 'specific', or 'requireExplicit'.")
        };
}
