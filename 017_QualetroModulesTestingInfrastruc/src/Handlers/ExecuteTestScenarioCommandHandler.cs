/*
 * Runs a stored test scenario step by step and returns per-step results with pass, fail and skip
 * counts. Handle first resolves the project, the read-only guard and the scenario. It then
 * preloads environment variables, fixtures, auth, endpoint contracts and base paths, and walks the
 * steps in loaded order. Each step is skipped, waited or sent as an HTTP request through
 * ExecuteTestCaseAsync, and variables extracted from responses feed the conditions of later steps.
 * Counters, the result list and the last status code are local state shared with a local progress
 * function. When requested, PersistScenarioRunAsync saves a run row plus one row per collected
 * step result.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestScenario;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles ExecuteTestScenarioCommand. Handle drives the run, ExecuteTestCaseAsync performs one
/// request step, and PersistScenarioRunAsync stores the outcome. Instances hold no per-run state;
/// all run state lives in locals inside Handle.
/// </summary>
public class ExecuteTestScenarioCommandHandler : ICommandHandler<ExecuteTestScenarioCommand, TestScenarioExecutionResultDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMediator _mediator;
    private readonly IHttpProxyService _httpProxyService;
    private readonly IResponseExtractionService _responseExtractionService;
    private readonly IScenarioConditionEvaluator _conditionEvaluator;
    private readonly IFixtureResolverService _fixtureResolverService;
    private readonly ITestAuthApplicationService _testAuthApplicationService;
    private readonly IReadOnlyEnvironmentGuardResolver _readOnlyGuardResolver;
    private readonly ITestRequestPreparationService _requestPreparationService;
    private readonly IScenarioRunProgressReporter _progressReporter;
    /// <summary>
    /// Used only when a test case's RequestConfig has no TimeoutMs.
    /// </summary>
    private const int DefaultTimeoutSeconds = 30;

    public ExecuteTestScenarioCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMediator mediator,
        IHttpProxyService httpProxyService,
        IResponseExtractionService responseExtractionService,
        IScenarioConditionEvaluator conditionEvaluator,
        IFixtureResolverService fixtureResolverService,
        ITestAuthApplicationService testAuthApplicationService,
        IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver,
        ITestRequestPreparationService requestPreparationService,
        IScenarioRunProgressReporter progressReporter)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _mediator = mediator;
        _httpProxyService = httpProxyService;
        _responseExtractionService = responseExtractionService;
        _conditionEvaluator = conditionEvaluator;
        _fixtureResolverService = fixtureResolverService;
        _testAuthApplicationService = testAuthApplicationService;
        _readOnlyGuardResolver = readOnlyGuardResolver;
        _requestPreparationService = requestPreparationService;
        _progressReporter = progressReporter;
    }

    /// <summary>
    /// Returns a summary whose total is scenario.Steps.Count, even when a stop condition ended the
    /// loop early and fewer results were collected.
    /// </summary>
    public async Task<TestScenarioExecutionResultDto> Handle(ExecuteTestScenarioCommand request, CancellationToken cancellationToken)
    {
        // The outer stopwatch starts before project resolution, scenario load and the
        // per-step loop so the run duration reflects the whole execution.
        var overallStopwatch = Stopwatch.StartNew();
        // The internal project id scopes the scenario query below, so a public id that belongs to
        // another project yields no scenario.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Read-only target guard, applied to every step's request.
        var readOnlyTarget = await _readOnlyGuardResolver.ResolveAsync(request.OrganizationId, request.ProjectPublicId, request.EnvironmentPublicId, cancellationToken);

        // Load scenario with steps and test cases
        var scenario = await TestScenarioExecutionQuery.BuildLoad(_dbContext)
            .FirstOrDefaultAsync(s => s.PublicId == request.ScenarioPublicId && !s.IsDeleted && s.ProjectId == projectId, cancellationToken);

        // A scenario that is absent, soft-deleted or in another project gives the same not-found
        // error.
        if (scenario == null)
        {
            throw new NotFoundException("Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");
        }

        // Load project schema validation null mode (controls whether `schema` JsonSchemaAssertions evaluate in strict or lenient null mode)
        var schemaNullMode = await _requestPreparationService.GetSchemaNullModeAsync(projectId, cancellationToken);

        // Resolve environment variables for the picked environment (if any).
        IReadOnlyList<EnvironmentVariableDto> envVariables = Array.Empty<EnvironmentVariableDto>();
        // Without an environment id, envVariables stays an empty array and no variables query is
        // sent.
        if (request.EnvironmentPublicId.HasValue)
        {
            // Secrets are requested and the base URL is injected, so resolved values can reach
            // request URLs, headers and bodies.
            envVariables = await _mediator.Send(
                new GetEnvironmentVariablesQuery(request.ProjectPublicId, request.EnvironmentPublicId.Value, request.UserId, IncludeSecrets: true, InjectBaseUrl: true),
                cancellationToken);
        }

        // Pre-load fixtures, pre-resolved auth, endpoint contracts and base paths so the
        // step loop needs no further lookups for them.
        var fixtureCache = await _fixtureResolverService.LoadFixturesAsync(scenario.ProjectId, FixtureScope.All, cancellationToken);

        // Only enabled steps with a loaded test case are collected. ExecuteTestCaseAsync reads
        // preResolvedAuth by test case id with the indexer, so every test case that reaches
        // execution must be in this list. The loop only executes enabled steps that have a test
        // case, which matches this filter.
        var testCasesInSteps = scenario.Steps
            .Where(s => s.IsEnabled && s.TestCase != null)
            .Select(s => s.TestCase!)
            .ToList();

        var preResolvedAuth = await _testAuthApplicationService.PreResolveAuthAsync(
            testCasesInSteps.Select(tc => tc.Id),
            null,
            request.EnvironmentPublicId, request.ProjectPublicId, request.UserId, cancellationToken);

        // Contracts and base paths are keyed by linked endpoint id; test cases without a linked
        // endpoint contribute nothing here.
        var endpointContracts = await _requestPreparationService.PreloadEndpointContractsAsync(
            testCasesInSteps.Where(tc => tc.LinkedEndpointId.HasValue).Select(tc => tc.LinkedEndpointId!.Value), cancellationToken);
        var basePaths = await _requestPreparationService.PreloadSpecBasePathsAsync(
            testCasesInSteps.Where(tc => tc.LinkedEndpointId.HasValue).Select(tc => tc.LinkedEndpointId!.Value), cancellationToken);

        var stepResults = new List<ScenarioStepExecutionResultDto>();
        // Keys are case-insensitive, so extracted names "Token" and "token" share one entry and
        // the later step wins.
        var conditionVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Stays null until the first request step runs; skipped, disabled and Wait steps never
        // change it, so a condition keeps seeing the last executed request's status.
        int? lastStatusCode = null;
        int passedCount = 0, failedCount = 0, skippedCount = 0;

        // Live progress is only reported when the caller supplied a ProgressRunId.
        var reportLive = request.ProgressRunId.HasValue;
        // Converted once to a string for the reporter; only dereferenced when reportLive is true.
        var progressRunId = request.ProgressRunId?.ToString();
        // Counts every step, including disabled ones, so progress can reach this total even when
        // some steps are skipped.
        var totalSteps = scenario.Steps.Count;

        // Reports a completed step with the number of results so far and the total step count;
        // no-op when no ProgressRunId was supplied.
        async Task ReportStepProgressAsync(
            Guid stepId, bool passed, bool wasSkipped, bool isPending, int statusCode, long elapsedMs)
        {
            // The count passed below is stepResults.Count, so a call made right after adding a
            // result reports the results recorded so far, including the current one.
            if (!reportLive) return;
            await _progressReporter.ReportStepCompletedAsync(
                progressRunId!, stepId, passed,
                wasSkipped, isPending, statusCode, elapsedMs,
                stepResults.Count, totalSteps, cancellationToken);
        }

        // Starts at -1 and is incremented at the top of each iteration, so the first step is index
        // 0. Skipped steps are counted too, so started-step reports carry the step's position in
        // the full list.
        int idx = -1;
        foreach (var step in scenario.Steps)
        {
            idx++;
            // Wait steps get a synthetic name such as "Wait (500ms)"; a request step whose test
            // case did not load is named "Unknown".
            var testCaseName = step.StepType == "Wait"
                ? $"Wait ({step.WaitDurationMs}ms)"
                : step.TestCase?.Name ?? "Unknown";

            // Check if step is disabled
            if (!step.IsEnabled)
            {
                // A disabled step counts as skipped and is reported with passed false, wasSkipped
                // true, and zero status and elapsed time. It is never reported as started.
                skippedCount++;
                stepResults.Add(new ScenarioStepExecutionResultDto(
                    step.PublicId,
                    step.TestCase?.PublicId,
                    testCaseName,
                    step.Order,
                    true,
                    "Step disabled",
                    null,
                    step.StepType,
                    step.WaitDurationMs));
                // Skipped steps send only a completion report, not a started report.
                await ReportStepProgressAsync(step.PublicId, false, true, false, 0, 0);
                continue;
            }

            // Check condition
            var (shouldRun, conditionReason) = _conditionEvaluator.Evaluate(step.ConditionJson, conditionVariables, lastStatusCode);
            // The evaluator sees the step's ConditionJson, all variables extracted so far, and the
            // previous request's status code. When it declines, its reason becomes the skip
            // reason.
            if (!shouldRun)
            {
                // A condition skip is recorded exactly like a disabled step, except that the
                // evaluator's reason replaces "Step disabled".
                skippedCount++;
                stepResults.Add(new ScenarioStepExecutionResultDto(
                    step.PublicId,
                    step.TestCase?.PublicId,
                    testCaseName,
                    step.Order,
                    true,
                    conditionReason,
                    null,
                    step.StepType,
                    step.WaitDurationMs));
                await ReportStepProgressAsync(step.PublicId, false, true, false, 0, 0);
                continue;
            }

            // Wait step — sleep instead of HTTP request
            if (step.StepType == "Wait")
            {
                // Started reports are sent only for steps that actually run: Wait steps here and
                // request steps below.
                if (reportLive)
                {
                    await _progressReporter.ReportStepStartedAsync(progressRunId!, step.PublicId, idx, totalSteps, cancellationToken);
                }
                // A null or non-positive duration causes no delay, but the step still counts as
                // passed. The > 0 check keeps negative values away from Task.Delay. Cancellation
                // during the delay throws out of Handle.
                var delayMs = step.WaitDurationMs ?? 0;
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, cancellationToken);
                }

                // Wait steps always count as passed once reached; they carry no test case and no
                // execution result.
                passedCount++;
                stepResults.Add(new ScenarioStepExecutionResultDto(
                    step.PublicId,
                    null, // No test case for wait steps
                    testCaseName,
                    step.Order,
                    false,
                    null,
                    null, // No test case result for wait steps
                    "Wait",
                    delayMs));
                // The elapsed time reported is the configured delay, not a measured time.
                await ReportStepProgressAsync(step.PublicId, true, false, false, 0, delayMs);
                continue;
            }

            // Execute the test case
            if (step.TestCase == null)
            {
                // An enabled non-Wait step without a test case counts as failed but sends no
                // started report. Because continue skips the stop check below, it never ends the
                // run under Abort or Stop. Its null execution result is persisted as "Test case
                // not found."
                failedCount++;
                stepResults.Add(new ScenarioStepExecutionResultDto(
                    step.PublicId,
                    null,
                    "Unknown",
                    step.Order,
                    false,
                    null,
                    null,
                    step.StepType,
                    null));
                await ReportStepProgressAsync(step.PublicId, false, false, false, 0, 0);
                continue;
            }

            // The started report is sent before the request so live viewers can show the step as
            // running.
            if (reportLive)
            {
                await _progressReporter.ReportStepStartedAsync(progressRunId!, step.PublicId, idx, totalSteps, cancellationToken);
            }

            // Every executed request step receives the same preloaded caches. The shared
            // conditionVariables dictionary is passed as runtime variables, so values extracted by
            // earlier steps are available here.
            var testCaseResult = await ExecuteTestCaseAsync(
                step.TestCase,
                request,
                envVariables,
                conditionVariables,
                fixtureCache,
                schemaNullMode,
                basePaths,
                preResolvedAuth,
                endpointContracts,
                readOnlyTarget,
                cancellationToken);

            // Updated even on failure; the early-return results of ExecuteTestCaseAsync carry
            // status 0, so a later condition sees 0 after an auth or configuration failure.
            lastStatusCode = testCaseResult.StatusCode;

            // A step passes when it has no error and its evaluation did not fail.
            var stepPassed = testCaseResult.Error == null && (testCaseResult.Passed ?? true);
            // A null Passed counts as a pass when there is no error. For example, Error null with
            // Passed null passes, Error null with Passed false fails, and any Error fails.
            if (stepPassed)
            {
                passedCount++;
            }
            else
            {
                failedCount++;
            }

            // Request steps store the full execution result, which PersistScenarioRunAsync later
            // turns into a success or error row.
            stepResults.Add(new ScenarioStepExecutionResultDto(
                step.PublicId,
                step.TestCase.PublicId,
                step.TestCase.Name,
                step.Order,
                false,
                null,
                testCaseResult,
                step.StepType,
                null));

            // The pending flag and real status and timing are forwarded, unlike the zeros sent for
            // skipped steps.
            await ReportStepProgressAsync(
                step.PublicId,
                stepPassed,
                wasSkipped: false,
                isPending: testCaseResult.IsPending,
                statusCode: testCaseResult.StatusCode,
                elapsedMs: testCaseResult.ElapsedMilliseconds);

            // Capture extracted variables for conditions
            if (testCaseResult.ExtractedVariables != null)
            {
                // Later steps overwrite earlier values for the same key, ignoring case. Variables
                // are merged only after the step is recorded, so they affect later steps only.
                foreach (var (key, value) in testCaseResult.ExtractedVariables)
                {
                    conditionVariables[key] = value;
                }
            }

            // Check stop conditions
            if (!stepPassed && (request.OnError == OnErrorBehavior.Abort || request.OnError == OnErrorBehavior.Stop))
            {
                // Abort and Stop both end the loop after a failed request step; any other OnError
                // value continues. Steps after the break get no result entry and do not count as
                // skipped.
                break;
            }
        }

        // Stopped before persistence, so saving results is not part of the reported duration.
        overallStopwatch.Stop();

        // Skipped steps do not affect the verdict. For example, 2 passed, 3 skipped and 0 failed
        // gives true.
        var allPass = failedCount == 0;

        Guid? scenarioRunPublicId = null;
        // Without persistence the returned run id stays null.
        if (request.PersistResults)
        {
            // The persisted total elapsed time equals the one returned to the caller.
            var persisted = await PersistScenarioRunAsync(scenario, request, stepResults, passedCount, failedCount, skippedCount, overallStopwatch.ElapsedMilliseconds, cancellationToken);
            scenarioRunPublicId = persisted;
        }

        // The accumulated condition variables are returned so the caller sees every value
        // extracted during the run.
        return new TestScenarioExecutionResultDto(
            stepResults,
            conditionVariables,
            allPass,
            overallStopwatch.ElapsedMilliseconds,
            scenarioRunPublicId,
            scenario.Steps.Count,
            passedCount,
            failedCount,
            skippedCount);
    }

    /// <summary>
    /// Writes one run row, then one row per collected step result, using two SaveChangesAsync
    /// calls. Returns the run's public id.
    /// </summary>
    private async Task<Guid> PersistScenarioRunAsync(
        TestScenario scenario,
        ExecuteTestScenarioCommand request,
        List<ScenarioStepExecutionResultDto> stepResults,
        int passedCount,
        int failedCount,
        int skippedCount,
        long totalElapsedMs,
        CancellationToken cancellationToken)
    {
        // The run's step count is the number of collected results, so a run cut short by Abort or
        // Stop records fewer steps than the scenario has. No environment id is stored.
        var scenarioRun = TestScenarioRun.Create(scenario.Id, stepResults.Count, environmentId: null);
        scenarioRun.SetCreated(request.UserId);
        // Start and Complete are called back to back because the run has already finished; the
        // totals come from Handle.
        scenarioRun.Start();
        scenarioRun.Complete(passedCount, failedCount, skippedCount, totalElapsedMs);

        _dbContext.TestScenarioRuns.Add(scenarioRun);
        // The run row is saved before any step row is built because each step row takes
        // scenarioRun.Id.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The order is the 1-based position in stepResults, not step.Order. It is incremented
        // before the lookup, so a result whose step is not found leaves a gap in the numbering.
        var order = 0;
        foreach (var stepResult in stepResults)
        {
            order++;
            // Results are matched back to steps by public id to obtain the internal step and test
            // case ids.
            var step = scenario.Steps.FirstOrDefault(s => s.PublicId == stepResult.StepId);
            if (step == null) continue;

            // The test case id of the step, which is null when the step has no test case.
            var stepRun = step.TestCaseId;

            ScenarioStepResult scenarioResult;
            // The branches are checked in this order: skipped, then Wait, then error, then missing
            // result, then success. A Wait step that was skipped is therefore stored as skipped,
            // and a result with an Error is stored as an error even if a response arrived.
            if (stepResult.WasSkipped)
            {
                scenarioResult = ScenarioStepResult.CreateSkipped(
                    scenarioRun.Id,
                    step.Id,
                    stepRun,
                    order,
                    stepResult.SkipReason ?? "Skipped");
            }
            else if (stepResult.StepType == "Wait")
            {
                // Persist Wait step with actual duration from step
                scenarioResult = ScenarioStepResult.CreateWait(
                    scenarioRun.Id,
                    step.Id,
                    order,
                    step.WaitDurationMs);
            }
            else if (stepResult.ExecutionResult?.Error != null)
            {
                // A null-forgiving operator is applied to Error because the branch condition
                // already proved it non-null.
                var errorResult = stepResult.ExecutionResult;
                // Script output is serialized to JSON only when present. An empty resolved URL is
                // stored as null, and headers are stored only when at least one exists.
                scenarioResult = ScenarioStepResult.CreateError(
                    scenarioRun.Id,
                    step.Id,
                    stepRun,
                    order,
                    errorResult.Error!,
                    errorResult.ElapsedMilliseconds,
                    errorResult.PreRequestScriptOutput != null ? JsonSerializer.Serialize(errorResult.PreRequestScriptOutput) : null,
                    errorResult.PreRequestScriptError,
                    // Resolved request metadata is kept for failed steps too.
                    resolvedUrl: string.IsNullOrEmpty(errorResult.ResolvedUrl) ? null : errorResult.ResolvedUrl,
                    resolvedHeaders: errorResult.ResolvedHeaders is { Count: > 0 } errResolvedHeaders ? JsonSerializer.Serialize(errResolvedHeaders) : null,
                    resolvedBody: errorResult.ResolvedBody);
            }
            else if (stepResult.ExecutionResult == null)
            {
                // An enabled request step whose test case could not be loaded has no execution result.
                scenarioResult = ScenarioStepResult.CreateError(
                    scenarioRun.Id,
                    step.Id,
                    stepRun,
                    order,
                    "Test case not found.",
                    0,
                    null,
                    null,
                    resolvedUrl: null,
                    resolvedHeaders: null,
                    resolvedBody: null);
            }
            else
            {
                // Reached only for non-skipped, non-Wait results with an execution result and no
                // error, which Handle produces only for steps whose test case was loaded. This is
                // why stepRun!.Value is read below.
                var testCaseResult = stepResult.ExecutionResult!;
                // A null Passed is stored as false. Response headers, assertions, extracted
                // variables and script outputs are serialized to JSON, and each is null when
                // absent; headers are also null when empty.
                scenarioResult = ScenarioStepResult.CreateSuccess(
                    scenarioRun.Id,
                    step.Id,
                    stepRun!.Value,
                    order,
                    testCaseResult.Passed ?? false,
                    testCaseResult.StatusCode,
                    testCaseResult.StatusText,
                    testCaseResult.ElapsedMilliseconds,
                    testCaseResult.Headers.Count > 0 ? JsonSerializer.Serialize(testCaseResult.Headers) : null,
                    testCaseResult.Body,
                    testCaseResult.AssertionResults != null ? JsonSerializer.Serialize(testCaseResult.AssertionResults) : null,
                    testCaseResult.ExtractedVariables != null ? JsonSerializer.Serialize(testCaseResult.ExtractedVariables) : null,
                    testCaseResult.PreRequestScriptOutput != null ? JsonSerializer.Serialize(testCaseResult.PreRequestScriptOutput) : null,
                    testCaseResult.PreRequestScriptError,
                    testCaseResult.PostResponseScriptOutput != null ? JsonSerializer.Serialize(testCaseResult.PostResponseScriptOutput) : null,
                    testCaseResult.PostResponseScriptError,
                    // Resolved request metadata lets past runs show variable substitution
                    // without re-execution.
                    resolvedUrl: testCaseResult.ResolvedUrl,
                    resolvedHeaders: testCaseResult.ResolvedHeaders is { Count: > 0 } resolvedHeaders ? JsonSerializer.Serialize(resolvedHeaders) : null,
                    resolvedBody: testCaseResult.ResolvedBody,
                    responseSizeBytes: testCaseResult.ResponseSizeBytes);
            }

            // Each step row gets the same creating user as the run.
            scenarioResult.SetCreated(request.UserId);
            _dbContext.ScenarioStepResults.Add(scenarioResult);
        }

        // All step rows are written together in this second save.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return scenarioRun.PublicId;
    }

    /// <summary>
    /// Runs one request step in this order: prepare the request, apply auth, send it through the
    /// proxy, run the post-response script, evaluate assertions, extract variables and build the
    /// result. Configuration, preparation and auth failures return early with status 0 and Passed
    /// false, and no request is sent.
    /// </summary>
    private async Task<TestCaseExecutionResultDto> ExecuteTestCaseAsync(
        TestCase testCase,
        ExecuteTestScenarioCommand request,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        Dictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        SchemaNullMode schemaNullMode,
        IReadOnlyDictionary<long, string> basePaths,
        IReadOnlyDictionary<long, PreResolvedAuth> preResolvedAuth,
        IReadOnlyDictionary<long, EndpointContractDto> endpointContracts,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken)
    {
        // A test case without request configuration fails at once with empty URL and method.
        if (testCase.RequestConfig == null)
        {
            return new TestCaseExecutionResultDto(
                0, "", new Dictionary<string, string>(), null, 0,
                Error: "Test case has no request configuration.",
                ResolvedUrl: "",
                ResolvedMethod: "",
                UnresolvedVariables: null,
                Passed: false, AssertionResults: null, TestCaseId: testCase.PublicId, TestCaseName: testCase.Name);
        }

        // Base path comes from the pre-loaded dictionary.
        var basePath = testCase.LinkedEndpointId.HasValue ? basePaths.GetValueOrDefault(testCase.LinkedEndpointId.Value) : null;

        // Preparation resolves the URL, headers and body from environment, runtime and fixture
        // variables. When it reports a failure result, that result is returned unchanged.
        var prepared = _requestPreparationService.PrepareRequest(
            testCase, envVariables, runtimeVariables, fixtureCache, true, null, basePath);
        if (prepared.FailureResult != null)
        {
            return prepared.FailureResult;
        }
        var resolvedUrl = prepared.ResolvedUrl;
        var resolvedBody = prepared.ResolvedBody;
        var resolvedHeaders = prepared.ResolvedHeaders;
        var allUnresolved = prepared.AllUnresolved;

        // Milliseconds are converted by integer division. For example, 2500 becomes 2 seconds and
        // 999 becomes 0 seconds.
        var timeoutSeconds = testCase.RequestConfig.TimeoutMs.HasValue
            ? testCase.RequestConfig.TimeoutMs.Value / 1000
            : DefaultTimeoutSeconds;

        // Apply auth from the pre-resolved cache; a pre-resolution error fails the step.
        NetworkCredential? ntlmCredentials = null;
        // The indexer is used instead of a defaulting lookup, so the id must be present; Handle's
        // preloading covers every executed test case.
        var preAuth = preResolvedAuth[testCase.Id];
        // A pre-resolution error fails the step before any request is sent, but the prepared URL,
        // headers, body and script output are kept in the result.
        if (preAuth.Error != null)
        {
            return new TestCaseExecutionResultDto(
                0, "", new Dictionary<string, string>(), null, 0,
                Error: $"Authentication failed: {preAuth.Error}",
                ResolvedUrl: resolvedUrl,
                ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
                UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
                Passed: false, AssertionResults: null, TestCaseId: testCase.PublicId, TestCaseName: testCase.Name,
                PreRequestScriptOutput: prepared.PreRequestScriptOutput,
                PreRequestScriptError: prepared.PreRequestScriptError,
                ResolvedHeaders: new Dictionary<string, string>(resolvedHeaders),
                ResolvedBody: resolvedBody,
                ConsumedVariables: prepared.ConsumedVariables);
        }

        // Apply the resolved auth to the request before executing it.
        try
        {
            // Auth application may rewrite headers and the URL and may supply NTLM credentials. It
            // receives the timeout and the read-only guard along with the resolved request.
            var appliedAuth = await _testAuthApplicationService.ApplyResolvedAuthAsync(
                preAuth.Config,
                new TestAuthApplicationContext(
                    TestCaseId: testCase.Id,
                    Method: testCase.RequestConfig.Method,
                    ResolvedUrl: resolvedUrl,
                    ResolvedBody: resolvedBody,
                    ContentType: testCase.RequestConfig.ContentType,
                    ResolvedHeaders: resolvedHeaders,
                    CliAuthConfigOverrideJson: null,
                    EnvironmentPublicId: request.EnvironmentPublicId,
                    ProjectPublicId: request.ProjectPublicId,
                    UserId: request.UserId,
                    TimeoutSeconds: timeoutSeconds,
                    ReadOnlyTarget: readOnlyTarget),
                cancellationToken);
            // The auth output replaces the prepared headers and URL, so the request and the
            // persisted metadata reflect the final values.
            resolvedHeaders = appliedAuth.Headers;
            resolvedUrl = appliedAuth.Url;   // OAuth may inject ?access_token=...
            ntlmCredentials = appliedAuth.NtlmCredentials;
        }
        catch (Exception authEx)
        {
            // Any exception from applying auth, including one caused by cancellation, becomes a
            // failed result rather than stopping the scenario.
            return new TestCaseExecutionResultDto(
                0, "", new Dictionary<string, string>(), null, 0,
                Error: $"Authentication failed: {authEx.Message}",
                ResolvedUrl: resolvedUrl,
                ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
                UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
                Passed: false, AssertionResults: null, TestCaseId: testCase.PublicId, TestCaseName: testCase.Name,
                PreRequestScriptOutput: prepared.PreRequestScriptOutput,
                PreRequestScriptError: prepared.PreRequestScriptError,
                ResolvedHeaders: new Dictionary<string, string>(resolvedHeaders),
                ResolvedBody: resolvedBody,
                ConsumedVariables: prepared.ConsumedVariables);
        }

        // An empty header dictionary is passed as null. Redirect, SSL and NTLM settings come from
        // the test case or the auth step.
        var proxyResponse = await _httpProxyService.ExecuteRequestAsync(
            resolvedUrl,
            testCase.RequestConfig.Method,
            resolvedHeaders.Count > 0 ? resolvedHeaders : null,
            resolvedBody,
            timeoutSeconds,
            readOnlyTarget,
            cancellationToken,
            followRedirects: testCase.RequestConfig.FollowRedirects,
            verifySsl: testCase.RequestConfig.VerifySsl,
            ntlmCredentials: ntlmCredentials);

        // The post-response script gets the response plus whether the request errored, together
        // with environment and runtime variables.
        var postScript = _requestPreparationService.RunPostResponseScript(
            testCase.RequestConfig,
            proxyResponse.StatusCode,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            requestErrored: proxyResponse.Error != null,
            envVariables,
            runtimeVariables);

        // Evaluation receives the project's schema null mode and the preloaded endpoint contracts,
        // so no further contract lookup is needed per step.
        var evaluation = await _requestPreparationService.EvaluateResponseAsync(
            testCase,
            proxyResponse.StatusCode,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            requestErrored: proxyResponse.Error != null,
            envVariables,
            runtimeVariables,
            fixtureCache,
            cancellationToken,
            schemaNullMode: schemaNullMode,
            preloadedContracts: endpointContracts);

        var assertionResults = evaluation.AssertionResults;
        var passed = evaluation.Passed;

        // If the post-response script failed, the step fails regardless of the test case's
        // own assertions.
        if (postScript.ScriptFailure)
        {
            // Only passed is overridden; assertion results stay as evaluated.
            passed = false;
        }

        Dictionary<string, string>? extractedValues = null;
        // Extraction runs only when there was no transport error and the test case defines
        // extractions. Otherwise extractedValues stays null and Handle merges nothing for this
        // step.
        if (proxyResponse.Error == null && testCase.ResponseExtractions.Count > 0)
        {
            extractedValues = _responseExtractionService.ExtractValues(
                testCase.ResponseExtractions,
                proxyResponse.StatusCode,
                proxyResponse.Headers,
                proxyResponse.Body);
        }

        // Size is the UTF-8 byte count of the body string. For example, a body of "é" counts as 2
        // bytes. A null body gives a null size.
        var sizeBytes = proxyResponse.Body == null ? (long?)null : Encoding.UTF8.GetByteCount(proxyResponse.Body);
        // Responses that look like a not-implemented stub are flagged IsPending=true.
        // Suppressed when the post-response script failed — a broken script is a real failure.
        var isNotImplemented = !postScript.ScriptFailure && NotImplementedDetector.IsNotImplemented(
            testCase, proxyResponse.StatusCode, requestErrored: proxyResponse.Error != null);

        // Headers are copied into a new dictionary for the result. UnresolvedVariables is null
        // rather than an empty list when everything resolved.
        return new TestCaseExecutionResultDto(
            proxyResponse.StatusCode,
            proxyResponse.StatusText,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            // On a script failure Error carries the script failure message.
            postScript.ScriptFailure ? postScript.ScriptFailureMessage : proxyResponse.Error,
            ResolvedUrl: resolvedUrl,
            ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
            UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
            Passed: passed,
            AssertionResults: assertionResults,
            TestCaseId: testCase.PublicId,
            TestCaseName: testCase.Name,
            ExtractedVariables: extractedValues,
            PreRequestScriptOutput: prepared.PreRequestScriptOutput,
            PreRequestScriptError: prepared.PreRequestScriptError,
            PostResponseScriptOutput: postScript.Output,
            PostResponseScriptError: postScript.Error,
            ResolvedHeaders: new Dictionary<string, string>(resolvedHeaders),
            ResolvedBody: resolvedBody,
            ResponseSizeBytes: sizeBytes,
            IsPending: isNotImplemented,
            ConsumedVariables: prepared.ConsumedVariables,
            // Set when the read-only target guard blocks this request's method.
            IsBlocked: readOnlyTarget.Blocks(testCase.RequestConfig.Method));
    }
}
