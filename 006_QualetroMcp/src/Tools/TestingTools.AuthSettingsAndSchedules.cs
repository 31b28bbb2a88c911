/*
 * Exposes project-scoped testing operations as MCP tools: copying and inspecting environment auth,
 * probing an auth configuration with a live request, reading environment verification and testing
 * settings, and listing or managing test schedules and data sets. Each tool runs the same
 * sequence: it resolves the session from the server and session store, requires project context,
 * and takes the organization from the session or falls back to the current user. It then sends a
 * MediatR command or query and serializes a trimmed anonymous object with the shared JSON options.
 * Invalid text inputs are rejected by throwing McpContextException before any command is sent.
 * Small private helpers map report formats and access levels and shape shared-report and token
 * views.
 */
namespace Qualetro.Mcp.Tools;

using System.ComponentModel;
using System.Text.Json;
using Qualetro.Modules.Testing.Application.Commands.CopyEnvironmentAuth;
using Qualetro.Modules.Testing.Application.Commands.CreateTestSchedule;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestSchedule;
using Qualetro.Modules.Testing.Application.Commands.TestAuthConfig;
using Qualetro.Modules.Testing.Application.Commands.ToggleTestSchedule;
using Qualetro.Modules.Testing.Application.Commands.TriggerTestSchedule;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestingSettings;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestSchedule;
using Qualetro.Modules.Testing.Application.Queries.GetEnvironmentVerification;
using Qualetro.Modules.Testing.Application.Queries.GetResolvedAuth;
using Qualetro.Modules.Testing.Application.Queries.GetTestDataSetById;
using Qualetro.Modules.Testing.Application.Queries.GetTestDataSets;
using Qualetro.Modules.Testing.Application.Queries.GetTestingSettings;
using Qualetro.Modules.Testing.Application.Queries.GetTestScheduleById;
using Qualetro.Modules.Testing.Application.Queries.GetTestSchedules;
using Qualetro.Modules.Testing.Contracts.Dtos;
using ModelContextProtocol.Server;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;
using MediatR;

public partial class TestingTools
{
    /// <summary>
    /// Copies one environment's auth onto another in the current project and attributes the write
    /// to the current user. The response reports only the resulting auth type, not the copied
    /// configuration.
    /// </summary>
    [McpServerTool(Name = "copy_environment_auth")]
    [Description("Copy the auth configuration of one environment onto another, overwriting whatever the target had. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> CopyEnvironmentAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the environment to copy FROM")] string sourceEnvironmentId,
        [Description("Public Id (Guid) of the environment to copy TO — its current auth is replaced")] string targetEnvironmentId,
        CancellationToken cancellationToken = default)
    {
        // The session is resolved first because every later step reads the project and
        // organization from it.
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This must run before ProjectPublicId is read below, because that read uses the
        // null-forgiving operator and .Value.
        session.RequireProjectContext();

        // The session's organization takes precedence. The current user's organization is
        // consulted only when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Write tools also resolve the user id, while the read-only tools in this class skip it.
        var userId = currentUser.GetRequiredUserId();

        // Arguments are evaluated left to right, so a malformed sourceEnvironmentId is reported
        // before a malformed targetEnvironmentId.
        var result = await mediator.Send(new CopyEnvironmentAuthCommand(
            orgId,
            session.ProjectPublicId!.Value,
            McpToolHelper.ParseGuid(sourceEnvironmentId, "sourceEnvironmentId"),
            McpToolHelper.ParseGuid(targetEnvironmentId, "targetEnvironmentId"),
            userId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            status = "copied",
            authType = result.AuthType
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Resolves which auth applies to a suite or test case and at which level it is defined. The
    /// output is limited to type, mode and source.
    /// </summary>
    [McpServerTool(Name = "get_resolved_auth")]
    [Description("Show which auth a test suite or test case actually uses after inheritance, and where it comes from — the case, the suite, the environment or the project. Secret values are not returned. Use this before debugging a 401 by hand. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetResolvedAuth(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test suite or test case")] string entityId,
        [Description("What entityId refers to: 'suite' or 'testCase'")] string entityType,
        [Description("Public Id (Guid) of the environment to resolve against. Omit for the project default.")] string? environmentId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // entityType is matched case-insensitively and normalized to the casing the query expects.
        // For example, 'TestCase' and 'TESTCASE' both lower to 'testcase' and become 'testCase'.
        // Anything else, such as 'case', throws before a query is sent.
        var kind = entityType.ToLowerInvariant() switch
        {
            "suite" => "suite",
            "testcase" => "testCase",
            _ => throw new McpContextException($"Invalid entityType '{entityType}'. Use 'suite' or 'testCase'.")
        };

        // Unlike the copy tool, this query gets no project id, only the organization, the entity
        // and its kind. An omitted environmentId stays null instead of being parsed.
        var result = await mediator.Send(new GetResolvedAuthQuery(
            orgId,
            McpToolHelper.ParseGuid(entityId, "entityId"),
            kind,
            environmentId is null ? null : McpToolHelper.ParseGuid(environmentId, "environmentId")), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            authType = result.AuthType,
            authMode = result.AuthMode,
            source = result.Source
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends a trial request with a supplied auth configuration through the command and returns its
    /// outcome. Nothing is written by this method itself.
    /// </summary>
    [McpServerTool(Name = "test_auth_config")]
    [Description("Send one request with a given auth configuration and report whether it was accepted, without saving anything. Use it to check credentials before wiring them into an environment. authConfigJson takes the same shape as set_environment_auth. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> TestAuthConfig(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Absolute URL to send the test request to")] string testUrl,
        [Description("JSON auth configuration, e.g. { \"type\": \"bearer\", \"token\": \"...\" } or { \"type\": \"basic\", \"username\": \"...\", \"password\": \"...\" }")] string authConfigJson,
        [Description("HTTP method for the test request. Defaults to GET.")] string httpMethod = "GET",
        [Description("Public Id (Guid) of the environment whose variables should be substituted")] string? environmentId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // authConfigJson is parsed here so that malformed text surfaces as an McpContextException
        // carrying the parser's message, not as a raw JsonException.
        SetAuthConfigRequest request;
        try
        {
            request = JsonSerializer.Deserialize<SetAuthConfigRequest>(authConfigJson, McpToolHelper.JsonOptions)!;
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"Invalid authConfigJson: could not parse as an auth configuration. {ex.Message}");
        }

        // The ! above only silences the compiler. The JSON text null deserializes to null without
        // throwing, so that case is caught here.
        if (request is null)
        {
            throw new McpContextException("Invalid authConfigJson: expected a JSON object.");
        }

        // testUrl and httpMethod are forwarded as given, with GET as the default method.
        // environmentId is parsed only when supplied.
        var result = await mediator.Send(new TestAuthConfigCommand(
            orgId,
            session.ProjectPublicId!.Value,
            testUrl,
            httpMethod,
            request,
            environmentId is null ? null : McpToolHelper.ParseGuid(environmentId, "environmentId"),
            userId), cancellationToken);

        // The command result's fields are copied one-to-one, including error and resolvedAuthType.
        // This method adds no interpretation of success.
        return JsonSerializer.Serialize(new
        {
            success = result.Success,
            statusCode = result.StatusCode,
            statusText = result.StatusText,
            responseTimeMs = result.ResponseTimeMs,
            resolvedAuthType = result.ResolvedAuthType,
            error = result.Error
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns one verification row per environment of the current project.
    /// </summary>
    [McpServerTool(Name = "get_environment_verification")]
    [Description("For every environment of the project: when its contract tests last ran, with what result, against which spec version, and how many cases are still pending. Tells you which environment's results you can trust. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetEnvironmentVerification(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var rows = await mediator.Send(
            new GetEnvironmentVerificationQuery(session.ProjectPublicId!.Value, orgId),
            cancellationToken);

        // The Select is enumerated lazily during serialization. count comes from the same row
        // collection, and the Select maps rows one-to-one, so count always equals the number of
        // environments entries.
        return JsonSerializer.Serialize(new
        {
            environments = rows.Select(v => new
            {
                environmentId = v.EnvironmentId,
                lastVerifiedAt = v.LastVerifiedAt,
                lastRunStatus = v.LastRunStatus,
                lastRunId = v.LastRunId,
                lastRunBaselineVersion = v.LastRunBaselineVersion,
                lastRunCheckedVersion = v.LastRunCheckedVersion,
                pendingCases = v.PendingCases
            }),
            count = rows.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads the single project-level setting exposed here, schemaNullMode.
    /// </summary>
    [McpServerTool(Name = "get_testing_settings")]
    [Description("Read the project's testing settings. schemaNullMode decides how contract assertions treat null values against a schema. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetTestingSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var result = await mediator.Send(
            new GetTestingSettingsQuery(orgId, session.ProjectPublicId!.Value),
            cancellationToken);

        return JsonSerializer.Serialize(new { schemaNullMode = result.SchemaNullMode }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Writes schemaNullMode for the whole project.
    /// </summary>
    [McpServerTool(Name = "update_testing_settings")]
    [Description("Set the project's testing settings. schemaNullMode changes how every contract assertion in the project treats null against a schema — a project-wide behaviour change, not a per-test one. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> UpdateTestingSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("How contract assertions treat null against a schema. Read the current value from get_testing_settings.")] string schemaNullMode,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // schemaNullMode is passed as raw text. This method neither lower-cases nor checks it, so
        // the command decides which values are accepted.
        var result = await mediator.Send(
            new UpdateTestingSettingsCommand(orgId, session.ProjectPublicId!.Value, schemaNullMode, userId),
            cancellationToken);

        // The echoed value is the one the command returned, not the argument. Its member name is
        // inferred from result.SchemaNullMode, while status is named explicitly.
        return JsonSerializer.Serialize(new { status = "updated", result.SchemaNullMode }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Projects a shared report down to five fields for tool output, keeping the DTO property names
    /// as member names.
    /// </summary>
    private static object SharedReportView(SharedReportDto report) => new
    {
        report.Id,
        report.TestRunId,
        report.ShareUrl,
        report.AccessLevel,
        report.ExpiresAt
    };

    /// <summary>
    /// Token projection copies metadata only: id, name, scope, grant type, the active and expired
    /// flags and the expiry. No other token member is included.
    /// </summary>
    private static object TokenView(OAuth2TokenDto token) => new
    {
        token.Id,
        token.TokenName,
        token.Scope,
        token.GrantType,
        token.IsActive,
        token.IsExpired,
        token.ExpiresAt
    };

    /// <summary>
    /// The match is case-insensitive, so 'JUnit' lowers to 'junit' and maps to ReportFormat.JUnit.
    /// Any other text throws, with a message listing the three accepted values.
    /// </summary>
    private static ReportFormat ParseReportFormat(string format) => format.ToLowerInvariant() switch
    {
        "json" => ReportFormat.Json,
        "html" => ReportFormat.Html,
        "junit" => ReportFormat.JUnit,
        _ => throw new McpContextException($"Invalid format '{format}'. Use 'json', 'html' or 'junit'.")
    };

    /// <summary>
    /// The match is case-insensitive, so 'Public' lowers to 'public' and maps to
    /// SharedReportAccessLevel.Public. Any other value throws.
    /// </summary>
    private static SharedReportAccessLevel ParseAccessLevel(string level) => level.ToLowerInvariant() switch
    {
        "team" => SharedReportAccessLevel.Team,
        "public" => SharedReportAccessLevel.Public,
        _ => throw new McpContextException($"Invalid accessLevel '{level}'. Use 'team' or 'public'.")
    };

    /// <summary>
    /// Returns either one schedule by id or a page of a suite's schedules.
    /// </summary>
    [McpServerTool(Name = "list_test_schedules")]
    [Description("List the schedules of a test suite with their cron expression, timezone and next run time. Pass scheduleId to get one schedule instead — testSuiteId is then not needed. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListTestSchedules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test suite. Required unless scheduleId is given.")] string? testSuiteId = null,
        [Description("Public Id (Guid) of a single schedule. When given, returns only that schedule.")] string? scheduleId = null,
        [Description("Number of schedules to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of schedules to return (default 100, max 100)")] int take = 100,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // scheduleId takes precedence. When both ids are given, testSuiteId, skip and take are
        // ignored and a single schedule is returned under 'schedule'.
        if (scheduleId is not null)
        {
            var one = await mediator.Send(
                new GetTestScheduleByIdQuery(orgId, McpToolHelper.ParseGuid(scheduleId, "scheduleId")), cancellationToken);

            return JsonSerializer.Serialize(new { schedule = ScheduleView(one) }, McpToolHelper.JsonOptions);
        }

        // The throw expression inside the argument rejects a missing testSuiteId before parsing. A
        // present but malformed id fails in ParseGuid instead.
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId ?? throw new McpContextException("Either testSuiteId or scheduleId is required."), "testSuiteId");

        // take is forced into the range 1 to 100, so 0 becomes 1 and 250 becomes 100. skip is
        // passed through unchanged. The response echoes the clamped take, not the requested one.
        take = Math.Clamp(take, 1, 100);
        var result = await mediator.Send(
            new GetTestSchedulesQuery(orgId, suiteGuid, skip, take), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            schedules = result.Items.Select(ScheduleView),
            totalCount = result.TotalCount,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Dispatches on action to one of five schedule commands. Each branch checks only the arguments
    /// its action needs and ignores the rest.
    /// </summary>
    [McpServerTool(Name = "manage_test_schedule")]
    [Description("Create, update, delete, enable/disable or immediately run a test suite schedule. action: 'create' (needs testSuiteId, name and cronExpression), 'update' (needs scheduleId; omitted fields keep their value), 'delete' (needs scheduleId), 'toggle' (needs scheduleId and isEnabled), 'trigger' (needs scheduleId — starts a run now without touching the schedule, and returns the run id). cronExpression is standard 5-field cron, e.g. '0 2 * * *' for 02:00 daily. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageTestSchedule(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete', 'toggle' or 'trigger'")] string action,
        [Description("Public Id (Guid) of the test suite. Required for 'create'.")] string? testSuiteId = null,
        [Description("Public Id (Guid) of the schedule. Required for every action except 'create'.")] string? scheduleId = null,
        [Description("Schedule name. Required for 'create'.")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("Cron expression, 5 fields, e.g. '0 2 * * *'. Required for 'create'.")] string? cronExpression = null,
        [Description("IANA timezone for the cron expression, e.g. 'Europe/Berlin'. Defaults to UTC.")] string? timezone = null,
        [Description("Public Id (Guid) of the environment to run against. Omit to use the suite's default.")] string? environmentId = null,
        [Description("Whether the schedule runs. Required for 'toggle'; defaults to true on 'create'.")] bool? isEnabled = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        // environmentId is parsed before dispatch, so a malformed value fails even for delete,
        // toggle and trigger, which do not use it.
        var environmentGuid = environmentId is null ? (Guid?)null : McpToolHelper.ParseGuid(environmentId, "environmentId");

        // action is compared after lower-casing, so 'Create' and 'CREATE' both select the create
        // branch.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Required arguments are checked in order: testSuiteId, then name, then
                // cronExpression. description, timezone and environment may stay null, and
                // isEnabled defaults to true when omitted.
                var created = await mediator.Send(new CreateTestScheduleCommand(
                    orgId,
                    McpToolHelper.RequiredGuid(testSuiteId, "testSuiteId", "create"),
                    McpToolHelper.RequiredText(name, "name", "create"),
                    description,
                    McpToolHelper.RequiredText(cronExpression, "cronExpression", "create"),
                    timezone,
                    environmentGuid,
                    isEnabled ?? true,
                    userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "created", schedule = ScheduleView(created) }, McpToolHelper.JsonOptions);
            }

            case "update":
            {
                // Update is read-modify-write. The id is required, then the stored schedule is
                // fetched so each omitted argument can fall back to its current value.
                var id = McpToolHelper.RequiredGuid(scheduleId, "scheduleId", "update");
                var existing = await mediator.Send(new GetTestScheduleByIdQuery(orgId, id), cancellationToken);

                // Because null means "keep", update cannot clear description or environment to
                // null. isEnabled is not part of this command, so enabling goes through 'toggle'.
                // For example, passing only cronExpression '0 3 * * *' keeps the fetched name,
                // description, timezone and environment.
                var updated = await mediator.Send(new UpdateTestScheduleCommand(
                    orgId,
                    id,
                    name ?? existing.Name,
                    description ?? existing.Description,
                    cronExpression ?? existing.CronExpression,
                    timezone ?? existing.Timezone,
                    environmentGuid ?? existing.EnvironmentId,
                    userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "updated", schedule = ScheduleView(updated) }, McpToolHelper.JsonOptions);
            }

            case "delete":
            {
                var id = McpToolHelper.RequiredGuid(scheduleId, "scheduleId", "delete");

                // The delete command's result is not used. The response echoes the parsed id
                // instead of a schedule view.
                await mediator.Send(new DeleteTestScheduleCommand(orgId, id, userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "deleted", scheduleId = id }, McpToolHelper.JsonOptions);
            }

            case "toggle":
            {
                var id = McpToolHelper.RequiredGuid(scheduleId, "scheduleId", "toggle");
                // Unlike create, toggle has no default, so omitting isEnabled throws instead of
                // assuming true.
                if (isEnabled is null)
                {
                    throw new McpContextException("isEnabled is required for action 'toggle'.");
                }

                var toggled = await mediator.Send(new ToggleTestScheduleCommand(orgId, id, isEnabled.Value, userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "toggled", schedule = ScheduleView(toggled) }, McpToolHelper.JsonOptions);
            }

            case "trigger":
            {
                var id = McpToolHelper.RequiredGuid(scheduleId, "scheduleId", "trigger");

                // The response takes the run's id and status from the object the trigger command
                // returns, alongside the schedule id.
                var run = await mediator.Send(new TriggerTestScheduleCommand(orgId, id, userId), cancellationToken);

                return JsonSerializer.Serialize(new { status = "triggered", scheduleId = id, runId = run.Id, runStatus = run.Status }, McpToolHelper.JsonOptions);
            }

            default:
                // Unrecognized actions reach this branch without any command being sent. The
                // message shows the action text as the caller passed it, not lower-cased.
                throw new McpContextException($"Invalid action '{action}'. Use 'create', 'update', 'delete', 'toggle' or 'trigger'.");
        }
    }

    /// <summary>
    /// Mirrors the schedule listing. A dataSetId returns one full set, otherwise a clamped page of
    /// summaries for the suite.
    /// </summary>
    [McpServerTool(Name = "list_test_data_sets")]
    [Description("List the data sets of a test suite — the tables that drive data-driven runs. The list gives names and row counts; pass dataSetId to get one set including its columns and rows. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListTestDataSets(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public Id (Guid) of the test suite. Required unless dataSetId is given.")] string? testSuiteId = null,
        [Description("Public Id (Guid) of a single data set. When given, returns that set with its rows.")] string? dataSetId = null,
        [Description("Number of data sets to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of data sets to return (default 100, max 100)")] int take = 100,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // When dataSetId is present, testSuiteId, skip and take are ignored, and the full columns
        // and rows are returned.
        if (dataSetId is not null)
        {
            var one = await mediator.Send(
                new GetTestDataSetByIdQuery(orgId, McpToolHelper.ParseGuid(dataSetId, "dataSetId")), cancellationToken);

            // Here rowCount is computed from the Rows array length, whereas the list view takes
            // ColumnCount and RowCount from each summary.
            return JsonSerializer.Serialize(new
            {
                dataSet = new { one.Id, one.Name, one.Description, one.Columns, one.Rows, rowCount = one.Rows.Length }
            }, McpToolHelper.JsonOptions);
        }

        // A missing testSuiteId throws through the inline throw expression before ParseGuid runs.
        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId ?? throw new McpContextException("Either testSuiteId or dataSetId is required."), "testSuiteId");

        // Same clamp as the schedule listing: take 0 becomes 1 and take 500 becomes 100, while
        // skip is left unclamped.
        take = Math.Clamp(take, 1, 100);
        var result = await mediator.Send(
            new GetTestDataSetsQuery(orgId, suiteGuid, skip, take), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            dataSets = result.Items.Select(d => new { d.Id, d.Name, d.Description, d.ColumnCount, d.RowCount }),
            totalCount = result.TotalCount,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }
}
