/*
 * Exposes MCP server tools that run test scenarios, check schema drift, sync a test case's request
 * config from its linked spec endpoint, summarise contract coverage and list fixtures, plus
 * helpers that turn JSON or plain-text arguments into typed inputs. Each tool follows the same
 * path: resolve the session from the server and session store, demand project context, take the
 * organization from the session or else from the current user, parse the string IDs into GUIDs,
 * send one MediatR query or command, and serialize an anonymous object with
 * McpToolHelper.JsonOptions. The mode checks and the parse helpers in this file throw exceptions
 * instead of returning an error payload.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Application.Commands.CreateTestCaseWithDetails;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestScenario;
using Qualetro.Modules.Testing.Application.Commands.SetRequestConfig;
using Qualetro.Modules.Testing.Application.Commands.SyncFromSpec;
using Qualetro.Modules.Testing.Application.Queries.CheckBatchSchemaDrift;
using Qualetro.Modules.Testing.Application.Queries.CheckSchemaDrift;
using Qualetro.Modules.Testing.Application.Queries.GetContractTestSummary;
using Qualetro.Modules.Testing.Application.Queries.GetFixtures;
using Qualetro.Modules.Testing.Application.Queries.PreviewSyncFromSpec;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Mcp.Models;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Mcp.Tools;

public partial class TestingTools
{
    /// <summary>
    /// Runs one scenario through ExecuteTestScenarioCommand and flattens the result into a summary
    /// block, the runtime variables and one entry per step. The onError text is parsed before the
    /// command is sent, so an invalid value fails without running any step.
    /// </summary>
    [McpServerTool(Name = "run_scenario"), Description("Execute a test scenario (multi-step workflow). Steps run sequentially with variable passing between steps. Optionally run against a specific environment. Returns per-step results including pass/fail, extracted variables and skip reasons. Requires project context.")]
    [RequireMcpPermission("tests:execute")]
    public static async Task<string> RunScenario(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the scenario to execute")] string scenarioId,
        [Description("Public ID (GUID) of the environment to run against (optional)")] string? environmentId = null,
        [Description("Persist results as a scenario run record (default true)")] bool persistResults = true,
        [Description("Error behavior: 'stop' (default) stops on first failure, 'ignore' continues")] string onError = "stop",
        CancellationToken cancellationToken = default)
    {
        // The project ID is later read with a null-forgiving .Value, so the project-context check
        // must stay ahead of the command.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        // The session's organization wins; the current user's organization is used only when the
        // session carries none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var scenarioGuid = McpToolHelper.ParseGuid(scenarioId, "scenarioId");
        // A null environmentId sends a null environment GUID, while any non-null string, including
        // an empty one, goes through ParseGuid.
        Guid? envGuid = environmentId is not null ? McpToolHelper.ParseGuid(environmentId, "environmentId") : null;
        // Accepts 'stop', 'ignore' and 'abort' in any letter case; anything else throws before the
        // command is sent.
        var behavior = ParseOnErrorBehavior(onError);

        var result = await mediator.Send(new ExecuteTestScenarioCommand(
            orgId, session.ProjectPublicId!.Value, scenarioGuid, envGuid,
            userId, persistResults, behavior), cancellationToken);

        // A step whose ExecutionResult is null is written with execution set to null, and
        // assertionResults is null whenever the execution has no assertion list, because of the
        // null-conditional Select.
        return JsonSerializer.Serialize(new
        {
            allPassed = result.AllPassed,
            totalElapsedMs = result.TotalElapsedMs,
            scenarioRunId = result.ScenarioRunPublicId,
            summary = new
            {
                totalSteps = result.TotalSteps,
                passed = result.PassedSteps,
                failed = result.FailedSteps,
                skipped = result.SkippedSteps
            },
            runtimeVariables = result.RuntimeVariables,
            steps = result.StepResults.Select(sr => new
            {
                stepId = sr.StepId,
                testCaseId = sr.TestCaseId,
                testCaseName = sr.TestCaseName,
                order = sr.Order,
                stepType = sr.StepType,
                waitDurationMs = sr.WaitDurationMs,
                wasSkipped = sr.WasSkipped,
                skipReason = sr.SkipReason,
                execution = sr.ExecutionResult is not null ? new
                {
                    passed = sr.ExecutionResult.Passed,
                    statusCode = sr.ExecutionResult.StatusCode,
                    statusText = sr.ExecutionResult.StatusText,
                    elapsedMs = sr.ExecutionResult.ElapsedMilliseconds,
                    error = sr.ExecutionResult.Error,
                    extractedVariables = sr.ExecutionResult.ExtractedVariables,
                    assertionResults = sr.ExecutionResult.AssertionResults?.Select(a => new
                    {
                        type = a.Type,
                        @operator = a.Operator,
                        target = a.Target,
                        expectedValue = a.ExpectedValue,
                        actualValue = a.ActualValue,
                        passed = a.Passed,
                        errorMessage = a.ErrorMessage
                    })
                } : null
            })
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Runs in one of two modes picked by which ID is supplied: a single test case through
    /// CheckSchemaDriftQuery, or every linked test case of a spec through
    /// CheckBatchSchemaDriftQuery. The response carries a mode field so callers can tell the two
    /// shapes apart.
    /// </summary>
    [McpServerTool(Name = "check_schema_drift"), Description("Check for schema drift between a test case's linked endpoint snapshot and the current spec. Supports two modes: single test case (provide testCaseId) or batch check for all linked test cases of a spec (provide specId). Exactly one of testCaseId or specId must be provided. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> CheckSchemaDrift(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        IApiDesignLookup apiDesignModule,
        [Description("Public ID (GUID) of a single test case to check for drift (single mode)")] string? testCaseId = null,
        [Description("Public ID (GUID) of a spec to batch-check all linked test cases (batch mode)")] string? specId = null,
        [Description("In single mode, compare against the linked spec version instead of current (default false)")] bool checkAgainstLinkedVersion = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Together with the next check this allows exactly one of the two IDs: both set or both
        // missing each raise a different ValidationException.
        if (testCaseId is not null && specId is not null)
            throw new ValidationException("Provide either 'testCaseId' or 'specId', not both.");

        if (testCaseId is null && specId is null)
            throw new ValidationException("Provide either 'testCaseId' (single mode) or 'specId' (batch mode).");

        if (testCaseId is not null)
        {
            // Single mode
            var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");
            // checkAgainstLinkedVersion is passed only here; batch mode ignores it.
            var result = await mediator.Send(new CheckSchemaDriftQuery(orgId, caseGuid, checkAgainstLinkedVersion), cancellationToken);
            // The member names in the response, such as HasDrift and LinkedVersionNumber, are
            // inferred from the result properties, so their output casing comes from
            // McpToolHelper.JsonOptions.
            return JsonSerializer.Serialize(new
            {
                mode = "single",
                result.HasDrift,
                result.LinkedVersionNumber,
                result.CurrentVersionNumber,
                changes = result.Changes.Select(c => new { c.Path, c.ChangeType, c.OldValue, c.NewValue })
            }, McpToolHelper.JsonOptions);
        }

        // Batch mode
        var specGuid = McpToolHelper.ParseGuid(specId!, "specId");
        // An unknown spec fails here with SPEC_NOT_FOUND before any drift check runs.
        _ = await apiDesignModule.GetSpecIdByPublicIdAsync(specGuid, cancellationToken)
            ?? throw new NotFoundException($"Spec '{specId}' not found.", "SPEC_NOT_FOUND");

        // The batch query receives the spec's public GUID; the lookup result above is only used as
        // an existence check and then discarded.
        var batchResult = await mediator.Send(
            new CheckBatchSchemaDriftQuery(orgId, specGuid), cancellationToken);

        // Batch output gives totals plus a per-test-case change count, not the individual changes;
        // a caller needing details can rerun in single mode with a testCaseId.
        return JsonSerializer.Serialize(new
        {
            mode = "batch",
            batchResult.TotalChecked,
            batchResult.WithDrift,
            batchResult.WithoutDrift,
            batchResult.Errors,
            items = batchResult.Items.Select(i => new
            {
                i.TestCasePublicId,
                i.TestCaseName,
                i.TestSuitePublicId,
                i.TestSuiteName,
                i.HasDrift,
                i.ChangeCount
            })
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Either previews the differences between the test case's request config and the spec
    /// endpoint, or applies them, depending on the preview flag. Both paths use the same parsed
    /// GUID and organization.
    /// </summary>
    [McpServerTool(Name = "sync_test_from_spec"), Description("Synchronize a linked test case's request configuration (URL, method, body) with the current spec endpoint. The test case must be linked to a spec endpoint via link_endpoint. Use preview mode to see what would change before applying. If this fails with ENDPOINT_MISSING_IN_VERSION, the endpoint no longer exists in the target version (renamed or removed) and no sync can succeed — use link_endpoint to re-point the test case. Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> SyncTestFromSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case to sync")] string testCaseId,
        [Description("Preview changes without applying them (default false)")] bool preview = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The GUID is parsed before branching, so a malformed ID is rejected the same way in
        // preview and apply mode.
        var caseGuid = McpToolHelper.ParseGuid(testCaseId, "testCaseId");

        // Preview only sends a query, so nothing is written and the user ID is never asked for.
        if (preview)
        {
            var previewResult = await mediator.Send(
                new PreviewSyncFromSpecQuery(orgId, caseGuid), cancellationToken);
            return JsonSerializer.Serialize(new
            {
                action = "preview",
                previewResult.HasChanges,
                previewResult.CurrentUrl,
                previewResult.NewUrl,
                previewResult.CurrentMethod,
                previewResult.NewMethod,
                previewResult.CurrentBody,
                previewResult.NewBody
            }, McpToolHelper.JsonOptions);
        }

        // The user ID is fetched only on the apply path, where the command records who synced.
        var userId = currentUser.GetRequiredUserId();
        await mediator.Send(new SyncFromSpecCommand(orgId, caseGuid, userId), cancellationToken);
        // The command's result is not read; success is reported with a fixed message once the send
        // completes without throwing.
        return JsonSerializer.Serialize(new
        {
            action = "synced",
            testCaseId = caseGuid,
            message = "Test case request config synchronized with spec endpoint."
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Fetches the suite's contract counts and adds a coverage percentage derived from covered and
    /// total endpoints.
    /// </summary>
    [McpServerTool(Name = "get_contract_summary"), Description("Get contract test coverage summary for a test suite. Shows how many test cases are linked to spec endpoints, how many have schema drift, and overall endpoint coverage. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> GetContractSummary(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite")] string testSuiteId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var suiteGuid = McpToolHelper.ParseGuid(testSuiteId, "testSuiteId");
        var result = await mediator.Send(
            new GetContractTestSummaryQuery(orgId, suiteGuid), cancellationToken);

        // For example, 7 covered of 9 total gives 700 / 9 = 77.77… and rounds to 77.8. The 100d
        // forces floating division, so the result is not truncated to 77. A suite with 0 endpoints
        // reports 0 instead of dividing by zero.
        var coveragePercent = result.TotalEndpoints > 0
            ? Math.Round(result.CoveredEndpoints * 100d / result.TotalEndpoints, 1)
            : 0d;

        return JsonSerializer.Serialize(new
        {
            testSuiteId = suiteGuid,
            result.TotalLinked,
            result.WithDrift,
            result.TotalEndpoints,
            result.CoveredEndpoints,
            coveragePercent
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Turns a JSON array of header objects into RequestHeaderInput items. A null or whitespace
    /// string yields null rather than an empty list, while "[]" yields an empty list, so callers
    /// can tell an absent argument from an explicit empty one.
    /// </summary>
    private static IReadOnlyList<RequestHeaderInput>? ParseHeaderInputs(string? headersJson)
    {
        if (string.IsNullOrWhiteSpace(headersJson))
            return null;

        JsonElement root;
        try
        {
            // Malformed JSON is rethrown as McpContextException carrying the parser's message, so
            // the caller sees which parameter was bad.
            root = JsonSerializer.Deserialize<JsonElement>(headersJson)!;
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"Invalid JSON in 'headers' parameter: {ex.Message}");
        }

        // A top-level object or scalar is rejected; headers must be wrapped in an array even when
        // there is only one.
        if (root.ValueKind != JsonValueKind.Array)
            throw new McpContextException("The 'headers' parameter must be a JSON array.");

        var results = new List<RequestHeaderInput>();
        foreach (var item in root.EnumerateArray())
        {
            // Both fields must be JSON strings. An item like {"name":"X-Id","value":5} fails
            // because the number is not a string.
            if (!item.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String ||
                !item.TryGetProperty("value", out var valueEl) || valueEl.ValueKind != JsonValueKind.String)
            {
                throw new McpContextException("Each header must have string 'name' and 'value' fields.");
            }

            // A missing isEnabled defaults to true; when present, GetBoolean accepts only true or
            // false and throws InvalidOperationException for anything else, such as "yes".
            var isEnabled = !item.TryGetProperty("isEnabled", out var enabledEl) || enabledEl.GetBoolean();
            results.Add(new RequestHeaderInput(nameEl.GetString()!, valueEl.GetString()!, isEnabled));
        }

        return results;
    }

    /// <summary>
    /// Turns a JSON array of assertion objects into AssertionInput items. Unlike the header parser,
    /// a null or blank string gives an empty array, never null.
    /// </summary>
    private static IReadOnlyList<AssertionInput> ParseAssertionInputs(string? assertionsJson)
    {
        if (string.IsNullOrWhiteSpace(assertionsJson))
            return Array.Empty<AssertionInput>();

        JsonElement root;
        try
        {
            root = JsonSerializer.Deserialize<JsonElement>(assertionsJson)!;
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"Invalid JSON in 'assertions' parameter: {ex.Message}");
        }

        if (root.ValueKind != JsonValueKind.Array)
            throw new McpContextException("The 'assertions' parameter must be a JSON array.");

        var results = new List<AssertionInput>();
        foreach (var item in root.EnumerateArray())
        {
            if (!item.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String ||
                !item.TryGetProperty("operator", out var opEl) || opEl.ValueKind != JsonValueKind.String)
            {
                throw new McpContextException("Each assertion must have string 'type' and 'operator' fields.");
            }

            // Type and operator are mapped item by item, so the first unrecognised value throws
            // and none of the items parsed so far are returned.
            var type = ParseAssertionType(typeEl.GetString()!);
            var op = ParseAssertionOperator(opEl.GetString()!);

            // target and expectedValue are optional and only read when they are JSON strings. An
            // expectedValue of 200 as a number becomes null, so it must be sent as "200".
            var target = item.TryGetProperty("target", out var targetEl) && targetEl.ValueKind == JsonValueKind.String
                ? targetEl.GetString() : null;
            var expectedValue = item.TryGetProperty("expectedValue", out var evEl) && evEl.ValueKind == JsonValueKind.String
                ? evEl.GetString() : null;
            var isEnabled = !item.TryGetProperty("isEnabled", out var enabledEl) || enabledEl.GetBoolean();

            results.Add(new AssertionInput(type, op, target, expectedValue, isEnabled));
        }

        return results;
    }

    /// <summary>
    /// Maps the onError argument to OnErrorBehavior; it also accepts 'abort', which the
    /// run_scenario parameter description does not list.
    /// </summary>
    private static OnErrorBehavior ParseOnErrorBehavior(string value)
    {
        // Matching ignores case, so "Stop" and "STOP" both map to Stop.
        return value.ToLowerInvariant() switch
        {
            "stop" => OnErrorBehavior.Stop,
            "ignore" => OnErrorBehavior.Ignore,
            "abort" => OnErrorBehavior.Abort,
            _ => throw new McpContextException($"Invalid onError value '{value}'. Use 'stop', 'ignore', or 'abort'.")
        };
    }

    /// <summary>
    /// Lower-casing first lets camelCase input match. For example, "jsonPath" becomes "jsonpath"
    /// and hits JsonPath, and "schema" is a short alias for SchemaValidation.
    /// </summary>
    private static AssertionType ParseAssertionType(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "status" => AssertionType.Status,
            "body" => AssertionType.Body,
            "header" => AssertionType.Header,
            "latency" => AssertionType.Latency,
            "jsonpath" or "json_path" => AssertionType.JsonPath,
            "schema" or "schemavalidation" or "schema_validation" => AssertionType.SchemaValidation,
            _ => throw new McpContextException($"Invalid assertion type '{value}'. Use 'status', 'body', 'header', 'latency', 'jsonPath', or 'schemaValidation'.")
        };
    }

    /// <summary>
    /// Each operator accepts a short form, a lower-cased camelCase form and a snake_case form. For
    /// example, "lessThan" becomes "lessthan" and "lte" maps to LessThanOrEqual.
    /// </summary>
    private static AssertionOperator ParseAssertionOperator(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "equals" or "eq" => AssertionOperator.Equals,
            "notequals" or "not_equals" or "neq" => AssertionOperator.NotEquals,
            "contains" => AssertionOperator.Contains,
            "notcontains" or "not_contains" => AssertionOperator.NotContains,
            "regex" => AssertionOperator.Regex,
            "exists" => AssertionOperator.Exists,
            "lt" or "less_than" or "lessthan" => AssertionOperator.LessThan,
            "gt" or "greaterthan" or "greater_than" => AssertionOperator.GreaterThan,
            "lte" or "lessthanorequal" or "less_than_or_equal" => AssertionOperator.LessThanOrEqual,
            "gte" or "greaterthanorequal" or "greater_than_or_equal" => AssertionOperator.GreaterThanOrEqual,
            _ => throw new McpContextException($"Invalid assertion operator '{value}'. Use 'equals', 'notEquals', 'contains', 'notContains', 'regex', 'exists', 'lessThan', 'greaterThan', 'lessThanOrEqual', or 'greaterThanOrEqual'.")
        };
    }

    /// <summary>
    /// Returns one page of the active project's fixtures with the total count and the paging values
    /// actually used.
    /// </summary>
    [McpServerTool(Name = "list_fixtures"), Description(
        "E84: List all project-owned fixtures in the active project. " +
        "Fixtures are structured test data (YAML/JSON) reusable across tests, mocks and docs. " +
        "Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListFixtures(
        McpServer server,
        McpSessionStore sessionStore,
        Modules.Identity.Contracts.ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Optional tag filter (comma-separated list is not supported — single tag only).")] string? tagFilter = null,
        [Description("Number of fixtures to skip (default 0).")] int skip = 0,
        [Description("Number of fixtures to return (default 50, max 100).")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId
                    ?? currentUser.GetRequiredOrganizationId();

        // take is forced into 1..100, so 0 becomes 1 and 500 becomes 100. skip is passed on
        // unchanged.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(
            new GetFixturesQuery(orgId, session.ProjectPublicId!.Value,
                TagFilter: tagFilter, Skip: skip, Take: take),
            cancellationToken);

        // The response echoes skip and the clamped take next to totalCount, so a caller can see
        // the real page size and work out the next skip.
        return JsonSerializer.Serialize(new
        {
            items = result.Items.Select(f => new
            {
                id = f.Id,
                name = f.Name,
                description = f.Description,
                format = f.Format,
                tags = f.Tags,
                entryCount = f.EntryCount,
                versionNumber = f.VersionNumber,
                createdAt = f.CreatedAt,
                modifiedAt = f.ModifiedAt,
            }),
            totalCount = result.TotalCount,
            skip,
            take,
        }, McpToolHelper.JsonOptions);
    }
}
