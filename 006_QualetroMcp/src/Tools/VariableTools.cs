/*
 * Exposes MCP tools that list, change, merge, import and export variables, and read the secret
 * audit log. Each tool turns its arguments into one MediatR query or command and serializes the
 * reply to JSON. Every tool first takes the session from the server and session store and demands
 * organization context. It then takes the organization from the session or the current user, or
 * resolves a project from an explicit id and the session. Action, format and duplicate-strategy
 * text is matched case-insensitively, and any other value throws McpContextException. Updates
 * reread the stored variable first so that omitted flags keep their current value, and write
 * responses echo the key and secret flag but never the value.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Commands.CreateOrgVariable;
using Qualetro.Modules.Projects.Application.Commands.CreatePersonalVariable;
using Qualetro.Modules.Projects.Application.Commands.DeleteOrgVariable;
using Qualetro.Modules.Projects.Application.Commands.DeletePersonalVariable;
using Qualetro.Modules.Projects.Application.Commands.ImportVariables;
using Qualetro.Modules.Projects.Application.Commands.UpdateOrgVariable;
using Qualetro.Modules.Projects.Application.Commands.UpdatePersonalVariable;
using Qualetro.Modules.Projects.Application.Queries.ExportVariables;
using Qualetro.Modules.Projects.Application.Queries.GetOrgVariables;
using Qualetro.Modules.Projects.Application.Queries.GetPersonalVariables;
using Qualetro.Modules.Projects.Application.Queries.GetSecretAuditLog;
using Qualetro.Modules.Projects.Application.Queries.PreviewImportVariables;
using Qualetro.Modules.Projects.Application.Queries.ResolveVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Environment variables in all three scopes — organization base, environment,
/// personal override — plus resolution, secret-aware import/export and the
/// secret audit log.
/// </summary>
[McpServerToolType]
public class VariableTools
{
    /// <summary>
    /// Sends one query for the organization and reshapes each entry to id, key, value, secret flag
    /// and description. Count is the list's own Count, so an organization with no variables yields
    /// an empty array and 0.
    /// </summary>
    [McpServerTool(Name = "list_org_variables")]
    [Description("List the organization-wide variables. They are the base layer: project/environment variables override them by key, personal variables override both. Secret values are always masked. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ListOrgVariables(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // The session lookup and RequireOrgContext run before anything else, so a session without
        // organization context fails before any query is sent.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        // The session's organization wins; the current user's organization is consulted only when
        // the session carries none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var variables = await mediator.Send(new GetOrgVariablesQuery(orgId), cancellationToken);
        var result = new
        {
            Variables = variables.Select(v => new { v.Id, v.Key, v.Value, v.IsSecret, v.Description }),
            Count = variables.Count
        };
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches on action to a create, update or delete command. Key, value and variableId are
    /// each needed only by some actions, so they are optional parameters and are checked inside the
    /// branch that uses them.
    /// </summary>
    [McpServerTool(Name = "manage_org_variable")]
    [Description("Create, update or delete an organization-wide variable. action: 'create' (needs key and value), 'update' (needs variableId and value), 'delete' (needs variableId). On update the value is REQUIRED — secret values are never readable through MCP, so the tool cannot keep an unspecified one; isSecret and description keep their stored value when omitted. Get variableId from list_org_variables. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> ManageOrgVariable(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Variable key/name. Required for action 'create'.")] string? key = null,
        [Description("Variable value. Required for actions 'create' and 'update'.")] string? value = null,
        [Description("Public ID (GUID) of the variable. Required for actions 'update' and 'delete'.")] string? variableId = null,
        [Description("Store the value encrypted and mask it on every read. Defaults to false on create, unchanged on update.")] bool? isSecret = null,
        [Description("Optional description. Pass an empty string to clear it.")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        // User and organization are resolved before the switch, so delete still needs a current
        // user even though its command takes no user id.
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // ToLowerInvariant makes 'Create', 'UPDATE' and 'delete' all match; any other spelling
        // falls through to default.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // On create, isSecret defaults to false and description passes through as given,
                // null included.
                var created = await mediator.Send(new CreateOrgVariableCommand(
                    McpToolHelper.RequiredText(key, nameof(key), "create"),
                    McpToolHelper.RequiredText(value, nameof(value), "create"),
                    isSecret ?? false,
                    description,
                    orgId,
                    userId), cancellationToken);
                // The response carries status, id, key and secret flag but not the value, so a
                // secret is not echoed back.
                return Serialize("created", created.Id, created.Key, created.IsSecret);
            }
            case "update":
            {
                var id = McpToolHelper.RequiredGuid(variableId, nameof(variableId), "update");
                // Value is written no matter what, so it can never be omitted here; everything
                // else keeps its stored value when not given. The existing entry is looked up so
                // the keep-current fallback reads real values rather than failing on null.
                var existing = await FindOrgVariableAsync(mediator, orgId, id, cancellationToken);
                // The null-coalescing fallbacks keep stored values only for null. Passing an empty
                // description sends "" and clears it. For example, with a stored description "db
                // host": omitting description keeps "db host", while passing "" stores "".
                var updated = await mediator.Send(new UpdateOrgVariableCommand(
                    id,
                    McpToolHelper.RequiredText(value, nameof(value), "update"),
                    isSecret ?? existing.IsSecret,
                    description ?? existing.Description,
                    orgId,
                    userId), cancellationToken);
                return Serialize("updated", updated.Id, updated.Key, updated.IsSecret);
            }
            case "delete":
            {
                // Delete skips the lookup used by update and sends the parsed id straight to the
                // command.
                var id = McpToolHelper.RequiredGuid(variableId, nameof(variableId), "delete");
                await mediator.Send(new DeleteOrgVariableCommand(id, orgId), cancellationToken);
                // The response echoes the parsed GUID rather than the raw input string.
                return JsonSerializer.Serialize(new { status = "deleted", variableId = id }, McpToolHelper.JsonOptions);
            }
            default:
                // An unknown action throws after the session checks but before anything is sent to
                // the mediator.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Same response shape as the organization listing, but scoped to the caller's user id within
    /// one project and one environment.
    /// </summary>
    [McpServerTool(Name = "list_personal_variables")]
    [Description("List your personal variables for one environment. They override both organization and environment variables and are visible only to you. Secret values are always masked. Requires organization context.")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> ListPersonalVariables(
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
        // The project id goes through ResolveProjectId together with the session. The environment
        // id is parsed directly with ParseGuid and has no session fallback.
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var environmentGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        var variables = await mediator.Send(
            new GetPersonalVariablesQuery(projectGuid, environmentGuid, userId), cancellationToken);
        var result = new
        {
            Variables = variables.Select(v => new { v.Id, v.Key, v.Value, v.IsSecret, v.Description }),
            Count = variables.Count
        };
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Mirrors ManageOrgVariable for the caller's own variables. The project is resolved before the
    /// switch, so every action, delete included, needs a project.
    /// </summary>
    [McpServerTool(Name = "manage_personal_variable")]
    [Description("Create, update or delete one of YOUR personal variables in an environment. Other members never see them. action: 'create' (needs environmentId, key and value), 'update' (needs variableId and value), 'delete' (needs variableId). On update the value is REQUIRED — secret values are never readable through MCP. Get variableId from list_personal_variables.")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> ManagePersonalVariable(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public ID (GUID) of the environment. Required for actions 'create' and 'update'.")] string? environmentId = null,
        [Description("Variable key/name. Required for action 'create'.")] string? key = null,
        [Description("Variable value. Required for actions 'create' and 'update'.")] string? value = null,
        [Description("Public ID (GUID) of the variable. Required for actions 'update' and 'delete'.")] string? variableId = null,
        [Description("Store the value encrypted and mask it on every read. Defaults to false on create, unchanged on update.")] bool? isSecret = null,
        [Description("Optional description. Pass an empty string to clear it.")] string? description = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // The environment is read inside the branches rather than up front because delete
                // does not use it.
                var environmentGuid = McpToolHelper.RequiredGuid(environmentId, nameof(environmentId), "create");
                var created = await mediator.Send(new CreatePersonalVariableCommand(
                    McpToolHelper.RequiredText(key, nameof(key), "create"),
                    McpToolHelper.RequiredText(value, nameof(value), "create"),
                    isSecret ?? false,
                    description,
                    projectGuid,
                    environmentGuid,
                    userId), cancellationToken);
                return Serialize("created", created.Id, created.Key, created.IsSecret);
            }
            case "update":
            {
                var id = McpToolHelper.RequiredGuid(variableId, nameof(variableId), "update");
                // Update also requires environmentId, although the update command does not take
                // it. The lookup that supplies the keep-current isSecret and description lists
                // variables per environment, so a variable id from another environment is reported
                // as not found.
                var environmentGuid = McpToolHelper.RequiredGuid(environmentId, nameof(environmentId), "update");
                var existing = await FindPersonalVariableAsync(mediator, projectGuid, environmentGuid, userId, id, cancellationToken);
                var updated = await mediator.Send(new UpdatePersonalVariableCommand(
                    id,
                    McpToolHelper.RequiredText(value, nameof(value), "update"),
                    isSecret ?? existing.IsSecret,
                    description ?? existing.Description,
                    projectGuid,
                    userId), cancellationToken);
                return Serialize("updated", updated.Id, updated.Key, updated.IsSecret);
            }
            case "delete":
            {
                var id = McpToolHelper.RequiredGuid(variableId, nameof(variableId), "delete");
                // Delete is scoped by project and user id but not by environment.
                await mediator.Send(new DeletePersonalVariableCommand(id, projectGuid, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", variableId = id }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Unlike the listings, each entry carries Scope and SourceId instead of an id and a
    /// description, showing which layer supplied the winning value for that key.
    /// </summary>
    [McpServerTool(Name = "resolve_variables")]
    [Description("Show the effective variable set for one environment after merging all three scopes — organization, then environment, then your personal overrides — with the scope each winning value came from. This is what a test run or mock request actually sees. Secret values are masked.")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> ResolveVariables(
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
        var environmentGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        // A single query does the merge; this method only projects and counts what the handler
        // returns.
        var resolved = await mediator.Send(
            new ResolveVariablesQuery(projectGuid, environmentGuid, userId), cancellationToken);
        var result = new
        {
            Variables = resolved.Variables.Select(v => new { v.Key, v.Value, v.IsSecret, v.Scope, v.SourceId }),
            Count = resolved.Variables.Count
        };
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns the handler's content together with its file name and content type, wrapped in a
    /// JSON object rather than sent as raw text.
    /// </summary>
    [McpServerTool(Name = "export_variables")]
    [Description("Export an environment's variables as .env or JSON text. Secret values are ALWAYS masked — MCP has no path to decrypted secrets; use the web app if you need the real values. The output is suitable for review and for feeding back into import_variables.")]
    [RequireMcpPermission("projects:read")]
    public static async Task<string> ExportVariables(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the environment")] string environmentId,
        [Description("Output format: 'env' (KEY=VALUE lines) or 'json'. Defaults to 'env'.")] string format = "env",
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var environmentGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));

        // Secrets stay masked: the export handler only decrypts for true and MCP has
        // no way to ask for that.
        var exported = await mediator.Send(new ExportVariablesQuery(
            projectGuid, environmentGuid, ParseExportFormat(format), IncludeSecrets: false, userId), cancellationToken);

        // secretsMasked is a constant true because IncludeSecrets is always false in the query
        // above.
        var result = new
        {
            exported.Content,
            exported.FileName,
            exported.ContentType,
            secretsMasked = true
        };
        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Two paths share the format parse. Preview sends only the content and format to a query. A
    /// real import also needs a project, an environment, a duplicate strategy and the secret keys,
    /// and it writes through a command.
    /// </summary>
    [McpServerTool(Name = "import_variables")]
    [Description("Import variables into an environment from .env or JSON text. With preview=true nothing is written: the parsed variables and the keys that look like secrets come back so you can check them first — run that before importing content you did not write yourself. duplicateStrategy decides what happens to keys that already exist.")]
    [RequireMcpPermission("projects:write")]
    public static async Task<string> ImportVariables(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The .env or JSON text to import")] string content,
        [Description("Format of content: 'env' (KEY=VALUE lines) or 'json'. Defaults to 'env'.")] string format = "env",
        [Description("Parse and report only, write nothing. Defaults to false.")] bool preview = false,
        [Description("Public ID (GUID) of the environment. Required unless preview is true.")] string? environmentId = null,
        [Description("What to do with keys that already exist: 'skip' (keep the current value) or 'overwrite'. Defaults to 'skip'.")] string duplicateStrategy = "skip",
        [Description("Comma-separated list of keys to store as secrets. Use the detectedSecretKeys from a preview run, or your own list.")] string? secretKeys = null,
        [Description("Public ID (GUID) of the project. If omitted, uses the active project context.")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var userId = currentUser.GetRequiredUserId();
        // The format is parsed before the preview branch, so an invalid format fails in both
        // modes. An invalid duplicateStrategy is only parsed, and rejected, on a real import.
        var exportFormat = ParseExportFormat(format);

        if (preview)
        {
            // Preview resolves neither project nor environment, so it works with no environmentId
            // and no active project.
            var result = await mediator.Send(
                new PreviewImportVariablesQuery(content, exportFormat), cancellationToken);
            // Count here is the number of parsed variables. DetectedSecretKeys is returned so the
            // caller can pass it back as secretKeys on the real run.
            var response = new
            {
                status = "preview",
                variables = result.Variables.Select(v => new { v.Key, v.Value, v.IsSecret, v.Description }),
                result.DetectedSecretKeys,
                result.Variables.Count
            };
            return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
        }

        var projectGuid = McpToolHelper.ResolveProjectId(session, projectId);
        var environmentGuid = McpToolHelper.RequiredGuid(environmentId, nameof(environmentId), "import");
        // Null or blank secretKeys gives an empty list. Otherwise entries are trimmed and any left
        // empty are dropped, so " A, ,B," yields A and B.
        var secrets = string.IsNullOrWhiteSpace(secretKeys)
            ? []
            : secretKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var applied = await mediator.Send(new ImportVariablesCommand(
            projectGuid, environmentGuid, content, exportFormat,
            ParseDuplicateStrategy(duplicateStrategy), secrets, userId), cancellationToken);

        // The summary reports the created, updated and skipped counts and the errors from the
        // command result, and no variable values.
        var summary = new
        {
            status = "imported",
            applied.Created,
            applied.Updated,
            applied.Skipped,
            applied.Errors
        };
        return JsonSerializer.Serialize(summary, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one page of audit entries for the organization, optionally narrowed by project, action
    /// and a time range.
    /// </summary>
    [McpServerTool(Name = "get_secret_audit_log")]
    [Description("Read the audit trail for secret variables — who revealed, created, updated, deleted or exported which key, and when. Values are never recorded, only keys. Requires organization context.")]
    [RequireMcpPermission("org:manage-governance")]
    public static async Task<string> GetSecretAuditLog(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Limit to one project. Public ID (GUID); omit for the whole organization.")] string? projectId = null,
        [Description("Limit to one action: 'revealed', 'created', 'updated', 'deleted' or 'exported'")] string? action = null,
        [Description("Only entries at or after this UTC timestamp (ISO 8601, e.g. 2026-07-01T00:00:00Z)")] string? from = null,
        [Description("Only entries at or before this UTC timestamp (ISO 8601)")] string? to = null,
        [Description("Page number, 1-based. Defaults to 1.")] int page = 1,
        [Description("Entries per page. Defaults to 50.")] int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Only null means no project filter; an empty string still goes to ParseGuid.
        var projectGuid = projectId is not null ? McpToolHelper.ParseGuid(projectId, nameof(projectId)) : (Guid?)null;

        // The user filter is always null, so MCP callers cannot narrow by user. Action, page and
        // pageSize are passed on without checks here.
        var result = await mediator.Send(new GetSecretAuditLogQuery(
            orgId, projectGuid, action, UserPublicIdFilter: null,
            ParseTimestamp(from, nameof(from)), ParseTimestamp(to, nameof(to)),
            page, pageSize), cancellationToken);

        // TotalCount, Page and PageSize come back from the handler's result, so a caller can work
        // out whether to request the next page.
        var response = new
        {
            Items = result.Items.Select(e => new
            {
                e.Id,
                e.Timestamp,
                e.UserName,
                e.Action,
                e.VariableKey,
                e.Scope,
                e.IpAddress
            }),
            result.TotalCount,
            result.Page,
            result.PageSize
        };
        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Shared response shape for create and update in both scopes. The value is deliberately
    /// absent.
    /// </summary>
    private static string Serialize(string status, Guid id, string key, bool isSecret) =>
        JsonSerializer.Serialize(new { status, id, key, isSecret }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Fetches the whole organization list and searches it by public id, since only a list query is
    /// used. A miss throws McpContextException pointing at list_org_variables.
    /// </summary>
    private static async Task<OrgVariableDto> FindOrgVariableAsync(
        IMediator mediator, long orgId, Guid variableId, CancellationToken ct)
    {
        var variables = await mediator.Send(new GetOrgVariablesQuery(orgId), ct);
        return variables.FirstOrDefault(v => v.Id == variableId)
               ?? throw new McpContextException(
                   $"Organization variable {variableId} not found. Get valid ids from list_org_variables.");
    }

    /// <summary>
    /// Same linear search, over the caller's personal variables in one project and environment. A
    /// variable in another environment counts as a miss.
    /// </summary>
    private static async Task<PersonalVariableDto> FindPersonalVariableAsync(
        IMediator mediator, Guid projectId, Guid environmentId, long userId, Guid variableId, CancellationToken ct)
    {
        var variables = await mediator.Send(
            new GetPersonalVariablesQuery(projectId, environmentId, userId), ct);
        return variables.FirstOrDefault(v => v.Id == variableId)
               ?? throw new McpContextException(
                   $"Personal variable {variableId} not found in this environment. " +
                   "Get valid ids from list_personal_variables.");
    }

    /// <summary>
    /// Case-insensitive, so 'ENV' and 'Json' both match. Any other string, including null-free
    /// aliases such as 'dotenv', throws.
    /// </summary>
    private static ExportFormat ParseExportFormat(string format) => format.ToLowerInvariant() switch
    {
        "env" => ExportFormat.Env,
        "json" => ExportFormat.Json,
        _ => throw new McpContextException($"Invalid format '{format}'. Use 'env' or 'json'.")
    };

    /// <summary>
    /// Case-insensitive like the format parser. Only 'skip' and 'overwrite' are accepted; anything
    /// else throws McpContextException.
    /// </summary>
    private static ImportDuplicateStrategy ParseDuplicateStrategy(string strategy) => strategy.ToLowerInvariant() switch
    {
        "skip" => ImportDuplicateStrategy.Skip,
        "overwrite" => ImportDuplicateStrategy.Overwrite,
        _ => throw new McpContextException($"Invalid duplicateStrategy '{strategy}'. Use 'skip' or 'overwrite'.")
    };

    /// <summary>
    /// Turns an optional timestamp argument into a filter bound. Null, empty or whitespace means no
    /// bound on that side.
    /// </summary>
    private static DateTime? ParseTimestamp(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // With a null format provider the current culture parses the text. AdjustToUniversal
        // converts a value that carries an offset to UTC, so 14:00 at +02:00 becomes 12:00.
        // Unparsable text throws McpContextException naming the parameter.
        if (!DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal, out var parsed))
            throw new McpContextException(
                $"Invalid {paramName} format. Use an ISO 8601 timestamp, e.g. 2026-07-01T00:00:00Z.");
        return parsed;
    }
}
