/*
 * Exposes MCP tools that read, upsert and delete an environment's authentication settings, and
 * that set or clear auth overrides on test suites and test cases. Each tool first resolves its
 * session and organization, then parses GUID arguments and turns the loose tool parameters into
 * request DTOs. It then dispatches a single MediatR query or command and serializes an anonymous
 * object to a JSON string using McpToolHelper.JsonOptions. The environment setter and both
 * override setters share BuildAuthConfig, which either deserializes advancedConfigJson or maps the
 * simple parameters for 'none', 'basic', 'bearer' and 'apiKey'. BuildOverrideRequest wraps that
 * result for suites and cases. Invalid input surfaces as McpContextException before any command is
 * sent.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.DeleteEnvironmentAuth;
using Qualetro.Modules.Testing.Application.Commands.SetEnvironmentAuth;
using Qualetro.Modules.Testing.Application.Commands.SetSuiteAuth;
using Qualetro.Modules.Testing.Application.Commands.SetTestCaseAuth;
using Qualetro.Modules.Testing.Application.Queries.GetEnvironmentAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// All members are static, so the class holds no per-call state; only the shared read-only
/// AdvancedJsonOptions is kept between calls.
/// </summary>
[McpServerToolType]
public class AuthTools
{
    // Advanced auth types (oauth2, jwt, awsSigv4, …) carry their own 'type' discriminator and
    // often nested objects, so an explicit JSON escape hatch is used for those instead of
    // threading a dozen scalar parameters through the tool signature.
    private static readonly JsonSerializerOptions AdvancedJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads are gated by "tests:read", while every mutating tool below requires "tests:write".
    /// </summary>
    [McpServerTool(Name = "get_environment_auth"), Description("Get the environment-level authentication configuration for an environment. Secret values are always masked. Returns {configured:false} when no auth is set. Requires organization context (call set_context first).")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetEnvironmentAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment")] string environmentId,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        // Session lookup and the context check run before any argument parsing, so a call without
        // organization context fails even if the IDs are valid.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        // The session's organization takes precedence; the current user's required organization is
        // only consulted when the session has none.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // A null projectId falls back to the active project in the session, per the parameter
        // description.
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // The project and environment GUIDs are passed together, so the same environment ID under
        // a different project is looked up separately.
        var result = await mediator.Send(new GetEnvironmentAuthQuery(organizationId, projectGuid, envGuid), cancellationToken);

        // A null result means no auth is stored, which is reported as {configured:false} rather
        // than as an error.
        if (result is null)
        {
            return JsonSerializer.Serialize(new { configured = false }, McpToolHelper.JsonOptions);
        }

        // Config is passed through as returned by the query; any masking of secrets has already
        // happened before this point.
        return JsonSerializer.Serialize(new
        {
            configured = true,
            id = result.Id,
            environmentId = result.EnvironmentId,
            authType = result.AuthType,
            config = result.Config,
            createdAt = result.CreatedAt,
            modifiedAt = result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Behaves as an upsert: the same call both creates and replaces the environment's auth, so
    /// repeating it with the same arguments leaves one configuration.
    /// </summary>
    [McpServerTool(Name = "set_environment_auth"), Description(
        "Set (upsert) the environment-level authentication configuration. Applies to all test suites/cases running " +
        "against this environment unless they override it. Common types are configured via simple parameters: " +
        "'none' (no auth); 'basic' (username/password); 'bearer' (token); 'apiKey' (keyName/keyValue/in). Any value may " +
        "contain environment-variable references like '{{apiKey}}' — these are stored verbatim and resolved at run time " +
        "(not encrypted). Literal secret values are encrypted at rest and masked in responses. Advanced types " +
        "(oauth2, jwt, awsSigv4, oauth1, digest, hawk, ntlm) are configured by passing the full JSON config as " +
        "'advancedConfigJson' (same shape as the REST SetAuthConfigRequest, including its own 'type' field). " +
        "Requires organization context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> SetEnvironmentAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment")] string environmentId,
        [Description("Auth type: 'none', 'basic', 'bearer', 'apiKey' (for advanced types use advancedConfigJson)")] string? type = null,
        [Description("Basic auth: username (also used for digest/ntlm via advancedConfigJson)")] string? username = null,
        [Description("Basic auth: password")] string? password = null,
        [Description("Bearer auth: the token value (may be a '{{VAR}}' reference)")] string? token = null,
        [Description("API key auth: the header/query parameter name (e.g. 'X-API-Key')")] string? keyName = null,
        [Description("API key auth: the key value (may be a '{{VAR}}' reference)")] string? keyValue = null,
        [Description("API key auth: where to place the key — 'header' (default) or 'query'")] string? @in = null,
        [Description("Full JSON auth config for advanced types (oauth2, jwt, awsSigv4, …); must include its own 'type' field. When provided, the simple parameters are ignored.")] string? advancedConfigJson = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        // Unlike the read tool, writes require a user ID, which is forwarded with the command.
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // The config is built and validated before the mediator call, so a bad type or malformed
        // JSON throws without touching stored data.
        var authConfig = BuildAuthConfig(type, username, password, token, keyName, keyValue, @in, advancedConfigJson);

        var result = await mediator.Send(new SetEnvironmentAuthCommand(organizationId, projectGuid, envGuid, authConfig, userId), cancellationToken);

        // CreatedAt is not echoed here, only modifiedAt, unlike the get tool's response.
        return JsonSerializer.Serialize(new
        {
            action = "saved",
            id = result.Id,
            environmentId = result.EnvironmentId,
            authType = result.AuthType,
            config = result.Config,
            modifiedAt = result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Only organization context is demanded, the same as set_environment_auth; the project still
    /// comes from projectId or the active project.
    /// </summary>
    [McpServerTool(Name = "delete_environment_auth"), Description("Remove the environment-level authentication configuration. Requires organization context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> DeleteEnvironmentAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment")] string environmentId,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // The command has no result; success is signalled by the absence of an exception.
        await mediator.Send(new DeleteEnvironmentAuthCommand(organizationId, projectGuid, envGuid, userId), cancellationToken);

        // Returns the parsed GUID rather than the raw input string, so the echoed ID is in the
        // standard formatted form.
        return JsonSerializer.Serialize(new
        {
            action = "deleted",
            environmentId = envGuid
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Suites are addressed by their own GUID alone, with no project argument, so project context
    /// is required via the session instead.
    /// </summary>
    [McpServerTool(Name = "set_suite_auth"), Description(
        "Set the authentication override for a test suite. authMode 'inherit' clears the override (the suite inherits " +
        "the environment/project auth); authMode 'override' sets a suite-specific auth config (provide 'type' plus " +
        "simple parameters, or 'advancedConfigJson' for advanced types — same shape as set_environment_auth). Returns " +
        "the resolved auth with its inheritance source. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> SetSuiteAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite")] string testSuiteId,
        [Description("Auth mode: 'inherit' (clear override) or 'override' (set suite-specific auth)")] string authMode,
        [Description("Auth type (required for 'override'): 'none', 'basic', 'bearer', 'apiKey'")] string? type = null,
        [Description("Basic auth: username")] string? username = null,
        [Description("Basic auth: password")] string? password = null,
        [Description("Bearer auth: the token value (may be a '{{VAR}}' reference)")] string? token = null,
        [Description("API key auth: the header/query parameter name")] string? keyName = null,
        [Description("API key auth: the key value (may be a '{{VAR}}' reference)")] string? keyValue = null,
        [Description("API key auth: 'header' (default) or 'query'")] string? @in = null,
        [Description("Full JSON auth config for advanced types; must include its own 'type' field.")] string? advancedConfigJson = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // RequireProjectContext replaces the organization-only check used by the environment
        // tools.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, "testSuiteId");
        // authMode is validated here, so an unknown mode throws before the command is built or
        // sent.
        var overrideRequest = BuildOverrideRequest(authMode, type, username, password, token, keyName, keyValue, @in, advancedConfigJson);

        var result = await mediator.Send(new SetSuiteAuthCommand(organizationId, suiteGuid, overrideRequest, userId), cancellationToken);
        return SerializeResolvedAuth(result);
    }

    /// <summary>
    /// Mirrors SetSuiteAuth step for step; only the ID parameter and the command type differ.
    /// </summary>
    [McpServerTool(Name = "set_testcase_auth"), Description(
        "Set the authentication override for a test case. authMode 'inherit' clears the override (the case inherits the " +
        "suite/environment auth); authMode 'override' sets a case-specific auth config (provide 'type' plus simple " +
        "parameters, or 'advancedConfigJson' for advanced types). Returns the resolved auth with its inheritance " +
        "source. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> SetTestCaseAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("Auth mode: 'inherit' (clear override) or 'override' (set case-specific auth)")] string authMode,
        [Description("Auth type (required for 'override'): 'none', 'basic', 'bearer', 'apiKey'")] string? type = null,
        [Description("Basic auth: username")] string? username = null,
        [Description("Basic auth: password")] string? password = null,
        [Description("Bearer auth: the token value (may be a '{{VAR}}' reference)")] string? token = null,
        [Description("API key auth: the header/query parameter name")] string? keyName = null,
        [Description("API key auth: the key value (may be a '{{VAR}}' reference)")] string? keyValue = null,
        [Description("API key auth: 'header' (default) or 'query'")] string? @in = null,
        [Description("Full JSON auth config for advanced types; must include its own 'type' field.")] string? advancedConfigJson = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");
        var overrideRequest = BuildOverrideRequest(authMode, type, username, password, token, keyName, keyValue, @in, advancedConfigJson);

        // The result is a resolved auth, so the response reflects the effective setting and its
        // source, not just what was submitted.
        var result = await mediator.Send(new SetTestCaseAuthCommand(organizationId, caseGuid, overrideRequest, userId), cancellationToken);
        return SerializeResolvedAuth(result);
    }

    /// <summary>
    /// Shared by both override tools; Source reports which level the effective auth came from, as
    /// described in the tool descriptions.
    /// </summary>
    private static string SerializeResolvedAuth(ResolvedAuthDto result) =>
        JsonSerializer.Serialize(new
        {
            action = "saved",
            authType = result.AuthType,
            authMode = result.AuthMode,
            source = result.Source,
            config = result.Config
        }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Translates the tool-facing mode into the request DTO: "inherit" carries no config, and
    /// "override" builds one with the same rules as the environment tool.
    /// </summary>
    private static SetAuthOverrideRequest BuildOverrideRequest(
        string authMode,
        string? type,
        string? username,
        string? password,
        string? token,
        string? keyName,
        string? keyValue,
        string? @in,
        string? advancedConfigJson)
    {
        // Mode matching is case-insensitive, so "Inherit" or "OVERRIDE" are accepted, whereas the
        // type values in BuildAuthConfig are matched exactly.
        switch (authMode.ToLowerInvariant())
        {
            case "inherit":
                // Config is null for inherit, so type and the other auth parameters are ignored
                // entirely and an invalid type does not raise an error in this mode.
                return new SetAuthOverrideRequest(AuthMode: "inherit", Config: null!);
            case "override":
                // The tool word "override" is stored under the domain's name for the mode, which
                // is "custom".
                return new SetAuthOverrideRequest(
                    AuthMode: "custom", // the domain calls an override mode Custom
                    Config: BuildAuthConfig(type, username, password, token, keyName, keyValue, @in, advancedConfigJson));
            default:
                // A null authMode would fail earlier in ToLowerInvariant; this branch covers any
                // non-null string other than the two modes.
                throw new McpContextException($"Invalid authMode '{authMode}'. Use 'inherit' or 'override'.");
        }
    }

    /// <summary>
    /// advancedConfigJson wins whenever it has content; otherwise type selects one of four simple
    /// shapes and the unrelated fields are set to null.
    /// </summary>
    private static SetAuthConfigRequest BuildAuthConfig(
        string? type,
        string? username,
        string? password,
        string? token,
        string? keyName,
        string? keyValue,
        string? @in,
        string? advancedConfigJson)
    {
        // An empty or whitespace-only string counts as absent, so it falls through to the
        // simple-parameter path.
        if (!string.IsNullOrWhiteSpace(advancedConfigJson))
        {
            SetAuthConfigRequest? parsed;
            try
            {
                // Web defaults make property matching case-insensitive and camelCase, so
                // {"type":"oauth2",...} binds to the DTO's Type property.
                parsed = JsonSerializer.Deserialize<SetAuthConfigRequest>(advancedConfigJson, AdvancedJsonOptions);
            }
            catch (JsonException ex)
            {
                // Only JSON parse errors are converted here; the parser's message is included so
                // the caller can locate the syntax problem.
                throw new McpContextException($"Invalid advancedConfigJson: {ex.Message}");
            }

            // The JSON literal null deserializes to a null object, and an object without a
            // non-blank 'type' is also rejected; no other fields are checked.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Type))
            {
                throw new McpContextException("advancedConfigJson must be a JSON object with a 'type' field.");
            }

            // The parsed request is returned as-is, so its type is not checked against any list
            // here; the simple parameters are ignored even if supplied.
            return parsed;
        }

        // Reached only without advancedConfigJson, so a call with neither one fails here.
        if (string.IsNullOrWhiteSpace(type))
        {
            throw new McpContextException("Parameter 'type' is required when 'advancedConfigJson' is not provided.");
        }

        // Matching is exact and case-sensitive: "Basic" or "apikey" fall through to the error arm.
        // The fields of the chosen type are not checked for presence, so for example "basic" with
        // no password passes null on to the command.
        return type switch
        {
            "none"   => new SetAuthConfigRequest(Type: "none", Username: null!, Password: null!, Token: null!, KeyName: null!, KeyValue: null!, In: null!),
            "basic"  => new SetAuthConfigRequest(Type: "basic", Username: username!, Password: password!, Token: null!, KeyName: null!, KeyValue: null!, In: null!),
            "bearer" => new SetAuthConfigRequest(Type: "bearer", Username: null!, Password: null!, Token: token!, KeyName: null!, KeyValue: null!, In: null!),
            "apiKey" => new SetAuthConfigRequest(Type: "apiKey", Username: null!, Password: null!, Token: null!, KeyName: keyName!, KeyValue: keyValue!, In: @in ?? "header"),
            _        => throw new McpContextException(
                            $"Auth type '{type}' is not supported via simple parameters — only 'none', 'basic', 'bearer' and 'apiKey' are. "
                            + "For 'oauth2', 'jwt', 'awsSigv4', 'oauth1', 'digest', 'hawk' or 'ntlm', pass the full config as 'advancedConfigJson'.")
        };
    }
}
