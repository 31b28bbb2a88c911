/*
 * Exposes project, environment, variable and project-settings management as MCP tools, each a
 * static method that the server binds by its tool name and supplies with the session store,
 * current-user service and mediator. Each tool checks organization context on the session and gets
 * the caller's user id. All but create_project then resolve a project GUID from the explicit
 * argument or the active project context. Each tool validates its string arguments locally, sends
 * one or more MediatR commands or queries, and serializes an anonymous object with the shared JSON
 * options. Parse failures in arguments surface as McpContextException before any command is sent,
 * and the two update tools that merge with stored state read it first so omitted arguments keep
 * their values.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Commands.DeleteEnvironment;
using Qualetro.Modules.Projects.Application.Commands.DeleteProject;
using Qualetro.Modules.Projects.Application.Commands.CreateEnvironment;
using Qualetro.Modules.Projects.Application.Commands.CreateProject;
using Qualetro.Modules.Projects.Application.Commands.SetEnvironmentReadOnly;
using Qualetro.Modules.Projects.Application.Commands.UpdateEnvironment;
using Qualetro.Modules.Projects.Application.Commands.UpdateProject;
using Qualetro.Modules.Projects.Application.Commands.UpdateProjectSettings;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironments;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Application.Queries.GetProjectById;
using Qualetro.Modules.Projects.Application.Queries.GetProjectSettings;
using Qualetro.Modules.Projects.Application.Commands.SetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for managing projects and their environments.
/// </summary>
[McpServerToolType]
public class ProjectTools
{
    /// <summary>
    /// Creates a project in the session's organization, optionally with an explicit environment
    /// list and sample data, and returns the new ids without switching the active context. Both
    /// optional JSON and sample arguments are validated before the create command is sent, so a bad
    /// value never leaves a half-created project behind from this method.
    /// </summary>
    [McpServerTool(Name = "create_project"),
     Description("Create a new project in the active organization. Without environmentsJson the backend creates its standard set of environments. Requires organization context (call set_context first). The new project does NOT become the active context — call set_context with the returned id.")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> CreateProject(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Display name for the project")] string name,
        [Description("Optional project description")] string? description = null,
        [Description("Optional JSON array of environments to create instead of the defaults. Each item: { \"type\": \"development\"|\"test\"|\"staging\"|\"production\"|\"custom\", \"name\"?: string, \"baseUrl\"?: string }. Name is required for type 'custom'.")] string? environmentsJson = null,
        [Description("Create a mock server for the project right away. Default false.")] bool includeMockServer = false,
        [Description("Sample test data to seed: 'none' (default), 'hello_world' (3 fixtures + a /health seed) or 'pet_store' (5 fixtures + 2 seeds, the full demo).")] string sampleDataSet = "none",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Runs before any argument parsing or mediator call, so a session without organization
        // context stops here rather than after partial work.
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        // The session's organization id takes precedence; the user's organization id is only
        // consulted when the session holds none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Null here means the argument was blank, which lets the backend choose its standard
        // environments; a malformed or empty array throws instead.
        var environments = ParseEnvironmentConfigs(environmentsJson);
        // Parsed before the command is built so an unknown sample name rejects the whole call up
        // front.
        var sample = ParseSampleDataSet(sampleDataSet);

        // Arguments are positional, so their order must match CreateProjectCommand's constructor;
        // the literal false is forwarded unchanged and is not driven by any tool argument.
        var project = await mediator.Send(new CreateProjectCommand(
            orgId, name, description, userId, environments, includeMockServer, false, sample), cancellationToken);

        // Environment ids are returned so the caller can pass them straight to the environment
        // tools, since the new project is not made the active context.
        return JsonSerializer.Serialize(new
        {
            status = "created",
            id = project.Id,
            name = project.Name,
            slug = project.Slug,
            environments = project.Environments.Select(e => new { id = e.Id, name = e.Name, type = e.Type }),
            environmentCount = project.Environments.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads the project first and merges: a null argument keeps the stored value, while any
    /// non-null string, including an empty one, replaces it. For example description "" with name
    /// null sends the current name and an empty description.
    /// </summary>
    [McpServerTool(Name = "update_project"),
     Description("Rename a project and/or change its description. Omit a field to keep its current value; pass an empty string for description to clear it. Requires organization context.")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> UpdateProject(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("New display name. If omitted, the current name is kept.")] string? name = null,
        [Description("New description. Pass an empty string to clear it. If omitted, the current description is kept.")] string? description = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        // Uses the projectId argument when given, otherwise the active project in the session.
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // This read also supplies the values for omitted fields, so it must happen before the
        // update command is built.
        var current = await mediator.Send(new GetProjectByIdQuery(projectGuid, userId), cancellationToken);

        // The null-coalescing operator only substitutes on null, which is what makes an empty
        // description clear the field instead of keeping it.
        await mediator.Send(new UpdateProjectCommand(
            projectGuid, name ?? current.Name, description ?? current.Description, userId), cancellationToken);

        // Echoes the resolved GUID rather than re-reading the project, so the response does not
        // show the final name or description.
        return JsonSerializer.Serialize(new { status = "updated", id = projectGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes the whole project through a single command; it is gated by the projects:delete
    /// permission rather than projects:write.
    /// </summary>
    [McpServerTool(Name = "delete_project"),
     Description("Delete a project with everything in it — specs, tests, mocks, documentation and environments. This is destructive and cannot be undone. Requires organization context.")]
    [RequireMcpPermission("projects:delete")]
    public static async Task<string> DeleteProject(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project to delete. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // No read precedes the delete, so the command itself is responsible for rejecting an
        // unknown or inaccessible project.
        await mediator.Send(new DeleteProjectCommand(projectGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", id = projectGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns project metadata plus a summary of each environment, including variable count and
    /// read-only flag.
    /// </summary>
    [McpServerTool(Name = "get_project"),
     Description("Get detailed information about a project, including its environments. Requires organization context (call set_context first). If no projectId is given, uses the active project context.")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> GetProject(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // The user id travels with the query so access can be checked per caller.
        var project = await mediator.Send(new GetProjectByIdQuery(projectGuid, userId), cancellationToken);
        // Anonymous member names come from the DTO property names; their JSON casing is set by
        // McpToolHelper.JsonOptions.
        return JsonSerializer.Serialize(new
        {
            project.Id,
            project.Name,
            project.Slug,
            project.Description,
            project.CreatedAt,
            project.ModifiedAt,
            environments = project.Environments.Select(e => new
            {
                e.Id,
                e.Name,
                e.Type,
                e.BaseUrl,
                e.VariableCount,
                e.IsReadOnly
            }),
            environmentCount = project.Environments.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lists environments through their own query, which also yields CreatedAt per environment,
    /// unlike the environment summary in get_project.
    /// </summary>
    [McpServerTool(Name = "list_environments"),
     Description("List all environments of a project with variable counts. Requires organization context. If no projectId is given, uses the active project context.")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> ListEnvironments(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // environments is used with Count and Select, so the query returns a materialized
        // collection rather than a lazy sequence.
        var environments = await mediator.Send(new GetEnvironmentsQuery(projectGuid, userId), cancellationToken);
        return JsonSerializer.Serialize(new
        {
            environments = environments.Select(e => new
            {
                e.Id,
                e.Name,
                e.Type,
                e.BaseUrl,
                e.VariableCount,
                e.CreatedAt,
                e.IsReadOnly
            }),
            totalCount = environments.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns the variables of one environment; secret values are never requested from the query
    /// by this tool.
    /// </summary>
    [McpServerTool(Name = "get_environment_variables"),
     Description("Get resolved variables for a specific environment. Secret values are always masked for security. Requires organization context.")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> GetEnvironmentVariables(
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
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        // The argument name is passed along so a parse error can name the bad parameter.
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // IncludeSecrets is fixed to false, so the caller has no way to ask this tool for unmasked
        // secrets.
        var variables = await mediator.Send(new GetEnvironmentVariablesQuery(projectGuid, envGuid, userId,
            IncludeSecrets: false), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            variables = variables.Select(v => new
            {
                v.Id,
                v.Key,
                v.Value,
                v.IsSecret,
                v.Description
            }),
            totalCount = variables.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Replaces an environment's entire variable set with the supplied list and returns the stored
    /// result. Callers that want to change one key must first read the full list and send it back
    /// with the change.
    /// </summary>
    [McpServerTool(Name = "set_environment_variables"),
     Description("Set/update environment variables in batch. WARNING — FULL REPLACE: this replaces the ENTIRE variable set of the environment. Any variable whose key is NOT in the provided array will be DELETED. To add or change a single variable without losing the others, first call 'get_environment_variables', then send back the complete desired list. Secret values are encrypted server-side; secret values in the response are masked. Requires organization context (call set_context first).")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> SetEnvironmentVariables(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment")] string environmentId,
        [Description("JSON array of variables to set. Each item: { \"key\": string, \"value\": string, \"isSecret\"?: bool, \"description\"?: string }. This is the COMPLETE desired set — omitted keys are deleted.")] string variablesJson,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // Declared outside the try so the result is usable after the catch block.
        List<SetVariableItem>? items;
        try
        {
            // Uses the same JSON options as the responses, so property names in the input follow
            // the same naming policy.
            items = JsonSerializer.Deserialize<List<SetVariableItem>>(variablesJson, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            // Rewraps the parser error as an MCP-facing exception, keeping the parser message for
            // locating the syntax problem.
            throw new McpContextException($"Invalid variablesJson: could not parse as a JSON array of variable items. {ex.Message}");
        }

        // A JSON literal null deserializes to null and is rejected here; an empty array passes
        // every check and is sent as an empty set.
        if (items is null)
        {
            throw new McpContextException("Invalid variablesJson: expected a JSON array of variable items.");
        }

        // Only blank keys are rejected locally; duplicate keys are not checked here and are left
        // to the command.
        if (items.Any(i => string.IsNullOrWhiteSpace(i.Key)))
        {
            throw new McpContextException("Invalid variablesJson: every variable item must have a non-empty 'key'.");
        }

        // The deserialized SetVariableItem list is the command's own input type, so it is
        // forwarded without mapping.
        var result = await mediator.Send(new SetEnvironmentVariablesCommand(
            projectGuid, envGuid, items, userId), cancellationToken);

        // The response reflects the command's result, not the input, so ids of newly created
        // variables are visible to the caller.
        return JsonSerializer.Serialize(new
        {
            variables = result.Select(v => new
            {
                v.Id,
                v.Key,
                v.Value,
                v.IsSecret,
                v.Description
            }),
            totalCount = result.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates one environment in the resolved project after converting the type name to the enum.
    /// </summary>
    [McpServerTool(Name = "create_environment"),
     Description("Create a new environment in a project. Type must be one of: development, test, staging, production, custom. Requires organization context (call set_context first).")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> CreateEnvironment(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Display name for the environment")] string name,
        [Description("Environment type: development, test, staging, production, or custom")] string type,
        [Description("Optional base URL for the environment")] string? baseUrl = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // An invalid type throws before the command is sent, with a message listing the accepted
        // names.
        var environmentType = ParseEnvironmentType(type);

        var environment = await mediator.Send(new CreateEnvironmentCommand(
            projectGuid, name, environmentType, baseUrl, userId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            environment.Id,
            environment.Name,
            environment.Type,
            environment.BaseUrl,
            environment.VariableCount,
            environment.CreatedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Updates an environment without reading it first: name is required, a null type keeps the
    /// stored type, and baseUrl is forwarded exactly as given, including null.
    /// </summary>
    [McpServerTool(Name = "update_environment"),
     Description("Update an environment's name, type, and base URL. Type (if provided) must be one of: development, test, staging, production, custom. Requires organization context (call set_context first).")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> UpdateEnvironment(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment to update")] string environmentId,
        [Description("New display name for the environment")] string name,
        [Description("New environment type: development, test, staging, production, or custom. If omitted, the type is unchanged.")] string? type = null,
        [Description("New base URL for the environment")] string? baseUrl = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // The null check keeps ParseEnvironmentType from rejecting an omitted type; a non-null
        // value must still be a valid name.
        EnvironmentType? environmentType = type is null ? null : ParseEnvironmentType(type);

        await mediator.Send(new UpdateEnvironmentCommand(
            projectGuid, envGuid, name, environmentType, baseUrl, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "updated", id = envGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes one environment by id, gated by projects:delete like delete_project.
    /// </summary>
    [McpServerTool(Name = "delete_environment"),
     Description("Delete an environment and ALL of its variables. This is destructive and cannot be undone. Requires organization context (call set_context first).")]
    [RequireMcpPermission("projects:delete")]
    public static async Task<string> DeleteEnvironment(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment to delete")] string environmentId,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        // Both GUIDs are parsed before the command, so a malformed environmentId fails without
        // contacting the backend.
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        await mediator.Send(new DeleteEnvironmentCommand(projectGuid, envGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", id = envGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns the project's settings in the same shape update_project_settings uses for its
    /// result.
    /// </summary>
    [McpServerTool(Name = "get_project_settings"),
     Description("Get a project's settings: default environment, which modules are enabled, default response format and request timeout. Requires organization context.")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> GetProjectSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        var settings = await mediator.Send(new GetProjectSettingsQuery(projectGuid, userId), cancellationToken);
        // Sharing SettingsPayload with the update tool keeps both responses identical in shape.
        return JsonSerializer.Serialize(SettingsPayload(settings), McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads current settings, overlays every non-null argument, sends one full update, then reads
    /// again so the response shows what was stored.
    /// </summary>
    [McpServerTool(Name = "update_project_settings"),
     Description("Update a project's settings. Omit a field to keep its current value — the tool reads the current settings first. Pass clearDefaultEnvironment to unset the default environment. Requires organization context.")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> UpdateProjectSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment to use as default. Get it from list_environments.")] string? defaultEnvironmentId = null,
        [Description("Set to true to remove the default environment. Ignored when defaultEnvironmentId is given.")] bool clearDefaultEnvironment = false,
        [Description("Enable or disable the mock server module for this project")] bool? enableMockServer = null,
        [Description("Enable or disable the API testing module for this project")] bool? enableApiTesting = null,
        [Description("Enable or disable automatic documentation for this project")] bool? enableAutoDocumentation = null,
        [Description("Default response format: 'json' or 'xml'")] string? defaultResponseFormat = null,
        [Description("Request timeout in seconds")] int? requestTimeoutSeconds = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        // Supplies fallback values for every argument the caller omitted.
        var current = await mediator.Send(new GetProjectSettingsQuery(projectGuid, userId), cancellationToken);

        // Three-way choice: an explicit id wins, otherwise clearDefaultEnvironment sends null,
        // otherwise the stored default is kept. For example defaultEnvironmentId null with
        // clearDefaultEnvironment true yields null, while supplying both uses the given id.
        Guid? defaultEnvGuid = defaultEnvironmentId is not null
            ? McpToolHelper.ParseGuid(defaultEnvironmentId, "defaultEnvironmentId")
            : clearDefaultEnvironment ? null : current.DefaultEnvironmentId;

        // Each nullable argument falls back to the stored value, so a call with only
        // requestTimeoutSeconds 30 changes that value alone.
        await mediator.Send(new UpdateProjectSettingsCommand(
            projectGuid,
            defaultEnvGuid,
            enableMockServer ?? current.EnableMockServer,
            enableApiTesting ?? current.EnableApiTesting,
            enableAutoDocumentation ?? current.EnableAutoDocumentation,
            defaultResponseFormat ?? current.DefaultResponseFormat,
            requestTimeoutSeconds ?? current.RequestTimeoutSeconds,
            userId), cancellationToken);

        // A second read after the update reports the values the backend actually stored, not the
        // values sent.
        var updated = await mediator.Send(new GetProjectSettingsQuery(projectGuid, userId), cancellationToken);
        return JsonSerializer.Serialize(new { status = "updated", settings = SettingsPayload(updated) }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Turns an environment's read-only protection on or off, gated by the org:manage-governance
    /// permission instead of the projects permissions.
    /// </summary>
    [McpServerTool(Name = "set_environment_readonly"),
     Description("Protect an environment against writes, or lift that protection. While read-only, only GET/HEAD/OPTIONS requests reach the environment — used to keep production safe from test runs. Requires the org:manage-governance permission and organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> SetEnvironmentReadOnly(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment")] string environmentId,
        [Description("true to protect the environment, false to lift the protection")] bool isReadOnly,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var envGuid = McpToolHelper.ParseGuid(environmentId, "environmentId");

        // The flag is sent as given; no read happens first, so setting the current value again is
        // not detected here.
        await mediator.Send(new SetEnvironmentReadOnlyCommand(projectGuid, envGuid, isReadOnly, userId), cancellationToken);

        // Echoes the requested flag rather than a re-read value.
        return JsonSerializer.Serialize(new { status = "updated", id = envGuid, isReadOnly }, McpToolHelper.JsonOptions);
    }

    // ── Helpers ──

    private static object SettingsPayload(ProjectSettingsDto settings) => new
    {
        settings.Id,
        settings.DefaultEnvironmentId,
        settings.EnableMockServer,
        settings.EnableApiTesting,
        settings.EnableAutoDocumentation,
        settings.DefaultResponseFormat,
        settings.RequestTimeoutSeconds
    };

    /// <summary>
    /// Parses the optional environmentsJson argument. Returns null when absent, so the
    /// backend defaults apply.
    /// </summary>
    private static IReadOnlyList<EnvironmentConfigDto>? ParseEnvironmentConfigs(string? json)
    {
        // Blank or whitespace-only input counts as absent and yields null so the backend defaults
        // apply.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        List<EnvironmentConfigItem>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<EnvironmentConfigItem>>(json, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"Invalid environmentsJson: could not parse as a JSON array of environment items. {ex.Message}");
        }

        // Unlike variablesJson, an empty array is rejected here, because an empty list would not
        // fall back to the defaults.
        if (items is null || items.Count == 0)
        {
            throw new McpContextException("Invalid environmentsJson: expected a non-empty JSON array of environment items.");
        }

        // Each item's type is parsed in order, so the first invalid type throws and none of the
        // list is used. The Name rule for custom types is not checked here.
        return items
            .Select(i => new EnvironmentConfigDto(ParseEnvironmentType(i.Type), i.Name, i.BaseUrl))
            .ToList();
    }

    /// <summary>
    /// Lower-cases the input first, so matching ignores case, and also accepts the forms without
    /// underscores: "Pet_Store" becomes "pet_store" and maps to PetStore.
    /// </summary>
    private static SampleDataSet ParseSampleDataSet(string value) => value.ToLowerInvariant() switch
    {
        "none" => SampleDataSet.None,
        "hello_world" or "helloworld" => SampleDataSet.HelloWorld,
        "pet_store" or "petstore" => SampleDataSet.PetStore,
        _ => throw new McpContextException($"Invalid sampleDataSet '{value}'. Use 'none', 'hello_world' or 'pet_store'.")
    };

    /// <summary>
    /// Matches case-insensitively against EnumType member names, so "Production" and "production"
    /// give the same value.
    /// </summary>
    private static EnvironmentType ParseEnvironmentType(string type)
    {
        // A null type, as when an environment item omits "type", makes TryParse return false and
        // so reaches the same invalid-type error.
        if (!Enum.TryParse<EnvironmentType>(type, ignoreCase: true, out var environmentType))
        {
            throw new McpContextException($"Invalid environment type '{type}'. Must be one of: development, test, staging, production, custom.");
        }

        return environmentType;
    }

    /// <summary>
    /// Shape of one environmentsJson item; Name and BaseUrl default to null when the JSON omits
    /// them.
    /// </summary>
    private sealed record EnvironmentConfigItem(string Type, string? Name = null, string? BaseUrl = null);
}
