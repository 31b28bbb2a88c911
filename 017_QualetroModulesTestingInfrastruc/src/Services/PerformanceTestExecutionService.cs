/*
 * Runs a performance test by executing the selected test cases many times, as numbered iterations,
 * with at most `threads` iterations in flight at once. Endpoint contracts, spec base paths,
 * fixtures, the project's schema null mode and auth for each case are loaded once up front and
 * then read by every iteration. Within an iteration, cases run in order and share runtime
 * variables extracted from earlier responses. Each case prepares its request, applies its
 * pre-resolved auth, sends the request through the proxy, runs its post-response script, evaluates
 * assertions and extracts variables. Iteration results are collected concurrently, sorted,
 * summarised into metrics and optionally reported by run id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class PerformanceTestExecutionService : IPerformanceTestExecutionService
{
    private readonly IHttpProxyService _httpProxyService;
    private readonly ITestRequestPreparationService _requestPreparationService;
    private readonly ITestAuthApplicationService _testAuthApplicationService;
    private readonly IAssertionEvaluationService _assertionEvaluationService;
    private readonly IResponseExtractionService _responseExtractionService;
    private readonly IPerformanceMetricsService _metricsService;
    private readonly IPerformanceRunProgressReporter _progressReporter;
    private readonly IFixtureResolverService _fixtureResolverService;

    /// <summary>
    /// Used when a request config has no TimeoutMs of its own.
    /// </summary>
    private const int DefaultTimeoutSeconds = 30;

    public PerformanceTestExecutionService(
        IHttpProxyService httpProxyService,
        ITestRequestPreparationService requestPreparationService,
        ITestAuthApplicationService testAuthApplicationService,
        IAssertionEvaluationService assertionEvaluationService,
        IResponseExtractionService responseExtractionService,
        IPerformanceMetricsService metricsService,
        IPerformanceRunProgressReporter progressReporter,
        IFixtureResolverService fixtureResolverService)
    {
        _httpProxyService = httpProxyService;
        _requestPreparationService = requestPreparationService;
        _testAuthApplicationService = testAuthApplicationService;
        _assertionEvaluationService = assertionEvaluationService;
        _responseExtractionService = responseExtractionService;
        _metricsService = metricsService;
        _progressReporter = progressReporter;
        _fixtureResolverService = fixtureResolverService;
    }

    /// <summary>
    /// Bundles the project and environment identifiers that authentication resolution requires.
    /// These are passed together through internal helpers to avoid exceeding Sonar's recommended
    /// number of parameters per method.
    /// </summary>
    private sealed record PerfAuthContext(
        Guid ProjectPublicId,
        Guid? EnvironmentPublicId,
        long UserId,
        string? AuthConfigOverrideJson,
        ReadOnlyTargetGuard ReadOnlyTarget);

    /// <summary>
    /// The `threads` value is both the initial and the maximum count of the semaphore, so it must
    /// be at least 1. A negative `iterations` makes Enumerable.Range throw. Zero iterations creates
    /// no tasks, and the result then has empty lists and allPassed true, because All is true on an
    /// empty sequence. Progress and completion are reported only when runId is not null.
    /// </summary>
    public async Task<PerformanceExecutionResultDto> ExecuteAsync(
        TestSuite testSuite,
        IReadOnlyList<TestCase> casesToRun,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        int iterations,
        int threads,
        int delayMs,
        OnErrorBehavior onError,
        string? runId,
        Guid projectPublicId,
        Guid? environmentPublicId,
        long userId,
        string? authConfigOverrideJson,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken)
    {
        // Bundle the project/environment/owner identifiers once for the whole run so the
        // parallel iteration tasks can pass a single argument instead of many positional ones.
        var authContext = new PerfAuthContext(
            projectPublicId, environmentPublicId, userId, authConfigOverrideJson, readOnlyTarget);

        // Started before any preloading, so total elapsed time and throughput include the time
        // spent on contracts, fixtures and auth pre-resolution.
        var totalStopwatch = Stopwatch.StartNew();
        // Iterations finish on different tasks at the same time, so results go into a
        // ConcurrentBag and the counters are changed only through Interlocked.
        var iterationResults = new ConcurrentBag<IterationResultDto>();
        var completedCount = 0;
        var errorCount = 0;

        // The linked source is cancelled either when the caller cancels or when an Abort iteration
        // cancels it, and every iteration observes its token.
        using var abortCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Only cases with a linked endpoint take part. The returned dictionary is later only read,
        // through TryGetValue, by concurrent iterations.
        var endpointContracts = await _requestPreparationService.PreloadEndpointContractsAsync(
            casesToRun.Where(tc => tc.LinkedEndpointId.HasValue).Select(tc => tc.LinkedEndpointId!.Value),
            cancellationToken);

        // M-5: Pre-load spec base paths for all linked endpoints (one query per unique API spec)
        var basePaths = await _requestPreparationService.PreloadSpecBasePathsAsync(
            casesToRun.Where(tc => tc.LinkedEndpointId.HasValue).Select(tc => tc.LinkedEndpointId!.Value),
            cancellationToken);

        // Load fixtures once per run (same for all iterations — read-only during execution)
        var fixtureScopes = FixtureScope.Parse(testSuite.FixtureScopeJson);
        // The fixture cache is shared by all iterations, both for request preparation and for
        // assertion evaluation.
        var fixtureCache = await _fixtureResolverService.LoadFixturesAsync(
            testSuite.ProjectId, fixtureScopes, cancellationToken);

        // Read once per run and handed unchanged to every assertion evaluation.
        var schemaNullMode = await _requestPreparationService.GetSchemaNullModeAsync(testSuite.ProjectId, cancellationToken);

        // Pre-resolve auth tokens ONCE per test case before executing iterations.
        // When authConfigOverrideJson is set (suite-level override),
        // resolve once from the override so ALL test cases share the same
        // explicitly chosen auth config — e.g. one shared token for all.
        // This prevents concurrent iterations from spamming identical
        // auth token requests and overwhelming API rate limits.
        var preResolvedAuth = await _testAuthApplicationService.PreResolveAuthAsync(
            casesToRun.Select(tc => tc.Id),
            authContext.AuthConfigOverrideJson, authContext.EnvironmentPublicId, authContext.ProjectPublicId,
            authContext.UserId, cancellationToken);

        // Every iteration gets its own task as soon as WhenAll enumerates the lazy Select, but
        // only `threads` of them get past WaitAsync at a time. For example, 100 iterations with
        // threads = 4 gives 100 tasks, of which 4 run while 96 wait.
        using var semaphore = new SemaphoreSlim(threads, threads);
        var tasks = Enumerable.Range(1, iterations).Select(async iterationNumber =>
        {
            // The wait sits outside the try block. If it throws on cancellation, the finally does
            // not release a slot this task never acquired.
            await semaphore.WaitAsync(abortCts.Token);
            try
            {
                // Covers the case where the run was aborted while this task was waiting for its
                // slot.
                if (abortCts.Token.IsCancellationRequested) return;

                // Apply delay between iterations (not before the first one)
                if (iterationNumber > 1 && delayMs > 0)
                    await Task.Delay(delayMs, abortCts.Token);

                // Passes the abort token, not the caller's token, so an abort also stops the cases
                // still running inside other iterations.
                var iterResult = await ExecuteIterationAsync(
                    casesToRun, envVariables, endpointContracts, basePaths, fixtureCache,
                    authContext, preResolvedAuth, iterationNumber, onError, schemaNullMode, abortCts.Token);

                // Added before the counters are bumped, so the progress numbers below include this
                // iteration.
                iterationResults.Add(iterResult);

                // The incremented value is this task's own snapshot of how many iterations have
                // completed, and it is used as the progress count.
                var completed = Interlocked.Increment(ref completedCount);

                // Counts failed iterations, not failed requests. An iteration with several failing
                // cases adds one.
                if (!iterResult.AllPassed)
                    Interlocked.Increment(ref errorCount);

                // Report progress
                if (runId is not null)
                {
                    // Throughput is requests per second so far, counted over finished iterations
                    // only. For example, 50 requests after 2000 ms gives 50 / 2000 * 1000 = 25.
                    var elapsedMs = totalStopwatch.ElapsedMilliseconds;
                    // Enumerating the ConcurrentBag works on a snapshot, so iterations that other
                    // tasks add meanwhile are not counted in this report.
                    var totalRequests = iterationResults.Sum(ir => ir.Results.Count);
                    var throughput = elapsedMs > 0 ? (totalRequests / (double)elapsedMs) * 1000.0 : 0;

                    await _progressReporter.ReportIterationCompletedAsync(runId,
                        iterationNumber, iterResult.AllPassed, iterResult.ElapsedMs, iterations);
                    await _progressReporter.ReportProgressAsync(runId,
                        completed, iterations, Math.Round(throughput, 2), errorCount);
                }

                // Handle onError = Abort for this iteration
                if (!iterResult.AllPassed && onError == OnErrorBehavior.Abort)
                {
                    // With Abort, one failed iteration cancels the linked token for the
                    // whole run. Iterations still waiting on the semaphore or the delay then throw
                    // OperationCanceledException, which the catch around WhenAll absorbs. The
                    // caller's own token is left untouched.
                    await abortCts.CancelAsync();
                }
            }
            finally
            {
                // Runs even when ExecuteIterationAsync or a progress report throws, so a failing
                // iteration does not permanently take a slot away from the others.
                semaphore.Release();
            }
        });

        try
        {
            // An exception from any iteration surfaces here. Only OperationCanceledException under
            // Abort is absorbed, so caller cancellation under Stop or Continue propagates and
            // skips metrics and the completion report.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) when (onError == OnErrorBehavior.Abort)
        {
            // Expected when aborting on error
        }

        // Stopped only after all tasks have ended, including those that were cancelled.
        totalStopwatch.Stop();

        // The bag gives no order, so results are sorted back into iteration order before they are
        // flattened and measured.
        var sortedResults = iterationResults.OrderBy(r => r.IterationNumber).ToList();
        var allResults = sortedResults.SelectMany(ir => ir.Results).ToList();
        // An iteration that was cut short by cancellation before any case failed still counts as
        // passed here.
        var allPassed = sortedResults.All(ir => ir.AllPassed);

        // Uses the full run time, including preloading, as the time span for the metrics.
        var metrics = _metricsService.CalculateMetrics(sortedResults, totalStopwatch.ElapsedMilliseconds);

        // Report completion
        if (runId is not null)
            await _progressReporter.ReportCompletedAsync(runId, metrics);

        // allResults flattens every iteration's case results in iteration order, then in case
        // order within each iteration.
        return new PerformanceExecutionResultDto(sortedResults, allResults, allPassed, totalStopwatch.ElapsedMilliseconds, metrics);
    }

    /// <summary>
    /// Runs the cases one after another, never in parallel, because later cases may depend on
    /// variables extracted by earlier ones. The runtime variable dictionary is new for each
    /// iteration and uses case-insensitive keys, so extracted values never cross between concurrent
    /// iterations.
    /// </summary>
    private async Task<IterationResultDto> ExecuteIterationAsync(
        IReadOnlyList<TestCase> casesToRun,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        Dictionary<long, EndpointContractDto> endpointContracts,
        IReadOnlyDictionary<long, string> basePaths,
        FixtureCache fixtureCache,
        PerfAuthContext authContext,
        IReadOnlyDictionary<long, PreResolvedAuth> preResolvedAuth,
        int iterationNumber,
        OnErrorBehavior onError,
        SchemaNullMode schemaNullMode,
        CancellationToken cancellationToken)
    {
        var iterStopwatch = Stopwatch.StartNew();
        var results = new List<TestCaseExecutionResultDto>();
        var runtimeVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var allPassed = true;
        var wasAborted = false;

        foreach (var testCase in casesToRun)
        {
            // A cancelled run ends the iteration with partial results. In that case wasAborted
            // stays false and allPassed keeps its current value.
            if (cancellationToken.IsCancellationRequested) break;

            // runtimeVariables is passed by reference, so request preparation and scripts see
            // every variable published by earlier cases in this iteration.
            var result = await ExecuteTestCaseAsync(
                testCase, envVariables, runtimeVariables, endpointContracts, basePaths, fixtureCache, authContext, preResolvedAuth, schemaNullMode, cancellationToken);

            results.Add(result);

            // Passed is a nullable bool. Null, meaning no assertions were evaluated, is not a
            // failure on its own, and an Error string fails the case even when Passed is null.
            if (result.Passed == false || result.Error is not null)
            {
                allPassed = false;

                // Stop ends only the current iteration. Abort also ends this
                // iteration here, and the caller then cancels all the other iterations.
                if (onError == OnErrorBehavior.Stop || onError == OnErrorBehavior.Abort)
                {
                    // Marks the iteration as cut short. The failing case's extracted variables are
                    // then not published, because the loop exits before that step.
                    wasAborted = true;
                    break;
                }
            }

            // Publish extracted variables as runtime variables
            if (result.ExtractedVariables is not null)
            {
                // A later case that extracts the same key, compared case-insensitively, overwrites
                // the earlier value.
                foreach (var (key, value) in result.ExtractedVariables)
                    runtimeVariables[key] = value;
            }
        }

        iterStopwatch.Stop();

        return new IterationResultDto(
            iterationNumber, results, allPassed, iterStopwatch.ElapsedMilliseconds, wasAborted);
    }

    /// <summary>
    /// Produces one result per case and returns early, without sending anything, when the config is
    /// missing, request preparation fails or auth cannot be applied. The response body is never
    /// stored in the returned result.
    /// </summary>
    private async Task<TestCaseExecutionResultDto> ExecuteTestCaseAsync(
        TestCase testCase,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        Dictionary<string, string> runtimeVariables,
        Dictionary<long, EndpointContractDto> endpointContracts,
        IReadOnlyDictionary<long, string> basePaths,
        FixtureCache fixtureCache,
        PerfAuthContext authContext,
        IReadOnlyDictionary<long, PreResolvedAuth> preResolvedAuth,
        SchemaNullMode schemaNullMode,
        CancellationToken cancellationToken)
    {
        // No request is possible without a config, so a failed result is returned with empty URL
        // and method.
        if (testCase.RequestConfig is null)
        {
            return new TestCaseExecutionResultDto(
                StatusCode: 0, StatusText: "", Headers: new(), Body: null,
                ElapsedMilliseconds: 0,
                Error: "Test case has no request configuration.",
                ResolvedUrl: "", ResolvedMethod: "",
                UnresolvedVariables: null, Passed: false, AssertionResults: null,
                TestCaseId: testCase.PublicId, TestCaseName: testCase.Name);
        }

        // M-5: Look up spec base path for this test case
        var specBasePath = testCase.LinkedEndpointId is not null
            ? basePaths.GetValueOrDefault(testCase.LinkedEndpointId.Value)
            : null;

        // Variables are resolved from the environment, the runtime variables and the fixtures.
        // Relative URLs are resolved against the base URL, using the spec base path when one was
        // preloaded for the linked endpoint.
        var prepared = _requestPreparationService.PrepareRequest(
            testCase, envVariables, runtimeVariables, fixtureCache, resolveRelativeUrlAgainstBaseUrl: true, basePath: specBasePath);
        var failure = prepared.FailureResult;
        // A preparation failure is returned as the case's result as is.
        if (failure is not null) return failure;
        var resolvedUrl = prepared.ResolvedUrl;
        var resolvedBody = prepared.ResolvedBody;
        var resolvedHeaders = prepared.ResolvedHeaders;
        var allUnresolved = prepared.AllUnresolved;

        // Resolve auth and apply to headers/URL
        var timeoutSeconds = testCase.RequestConfig.TimeoutMs.HasValue
            ? testCase.RequestConfig.TimeoutMs.Value / 1000 : DefaultTimeoutSeconds;

        // The timeout above uses integer division of milliseconds. For example, 2500 ms becomes 2
        // seconds, and any value below 1000 ms becomes 0.
        System.Net.NetworkCredential? ntlmCredentials = null;
        // Looked up by the internal case Id, the same ids that were passed to PreResolveAuthAsync.
        var preResolved = preResolvedAuth[testCase.Id];

        // A pre-resolution error fails this case in every iteration without sending the request,
        // and the method is upper-cased for display.
        if (preResolved.Error is not null)
        {
            return new TestCaseExecutionResultDto(
                StatusCode: 0, StatusText: "",
                Headers: new(),
                Body: null,
                ElapsedMilliseconds: 0,
                Error: $"Authentication failed: {preResolved.Error}",
                ResolvedUrl: resolvedUrl, // M-4: body omitted - bearer tokens in body
                ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
                UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
                Passed: false,
                AssertionResults: null,
                TestCaseId: testCase.PublicId,
                TestCaseName: testCase.Name,
                PreRequestScriptOutput: prepared.PreRequestScriptOutput,
                PreRequestScriptError: prepared.PreRequestScriptError);
        }

        // C-1: Apply the pre-resolved auth config for this iteration
        // (token resolution happens ONCE before the loop; each iteration gets the same config)
        try
        {
            // Applying the config may rewrite the headers and the URL and may supply NTLM
            // credentials, so the later request uses the values returned here instead of those
            // from preparation.
            var appliedAuth = await _testAuthApplicationService.ApplyResolvedAuthAsync(
                preResolved.Config,
                new TestAuthApplicationContext(
                    TestCaseId: testCase.Id,
                    Method: testCase.RequestConfig.Method,
                    ResolvedUrl: resolvedUrl,
                    ResolvedBody: resolvedBody,
                    ContentType: testCase.RequestConfig.ContentType,
                    ResolvedHeaders: resolvedHeaders,
                    CliAuthConfigOverrideJson: authContext.AuthConfigOverrideJson,
                    EnvironmentPublicId: authContext.EnvironmentPublicId,
                    ProjectPublicId: authContext.ProjectPublicId,
                    UserId: authContext.UserId,
                    TimeoutSeconds: timeoutSeconds,
                    ReadOnlyTarget: authContext.ReadOnlyTarget),
                cancellationToken);
            resolvedHeaders = appliedAuth.Headers;
            resolvedUrl = appliedAuth.Url;
            ntlmCredentials = appliedAuth.NtlmCredentials;
        }
        catch (Exception ex)
        {
            // Any exception raised while applying auth becomes a failed result carrying the
            // exception message, so one case cannot fault the whole iteration task.
            return new TestCaseExecutionResultDto(
                StatusCode: 0, StatusText: "",
                Headers: new(),
                Body: null,
                ElapsedMilliseconds: 0,
                Error: $"Authentication failed: {ex.Message}",
                ResolvedUrl: resolvedUrl,
                ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
                UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
                Passed: false,
                AssertionResults: null,
                TestCaseId: testCase.PublicId,
                TestCaseName: testCase.Name,
                PreRequestScriptOutput: prepared.PreRequestScriptOutput,
                PreRequestScriptError: prepared.PreRequestScriptError);
        }

        // An empty header set is passed as null. The read-only target guard and the per-case
        // redirect and SSL settings go along with every request.
        var proxyResponse = await _httpProxyService.ExecuteRequestAsync(
            resolvedUrl,
            testCase.RequestConfig.Method,
            resolvedHeaders.Count > 0 ? resolvedHeaders : null,
            resolvedBody,
            timeoutSeconds,
            authContext.ReadOnlyTarget,
            cancellationToken,
            testCase.RequestConfig.FollowRedirects,
            testCase.RequestConfig.VerifySsl,
            ntlmCredentials);

        // Runs even when the proxy reports an error, and receives that fact as a flag. It also
        // sees the same environment and runtime variables as the request.
        var postScript = _requestPreparationService.RunPostResponseScript(
            testCase.RequestConfig, proxyResponse.StatusCode, proxyResponse.Headers, proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds, proxyResponse.Error is not null,
            envVariables, runtimeVariables);

        // Evaluate assertions
        EndpointContractDto? contractForErrorShape = null;
        // When no contract was preloaded for the linked endpoint, TryGetValue leaves the contract
        // null and the assertions get none.
        if (testCase.LinkedEndpointId.HasValue)
            endpointContracts.TryGetValue(testCase.LinkedEndpointId.Value, out contractForErrorShape);

        IReadOnlyList<AssertionResultDto>? assertionResults = null;
        bool? allPassed = null;

        // Assertions run only on a response without a transport error. Otherwise Passed stays null
        // and failure shows through Error instead.
        if (proxyResponse.Error is null && testCase.Assertions.Count > 0)
        {
            assertionResults = await _assertionEvaluationService.Evaluate(
                testCase.Assertions,
                proxyResponse.StatusCode,
                proxyResponse.Headers,
                proxyResponse.Body,
                proxyResponse.ElapsedMilliseconds,
                contractForErrorShape,
                envVariables,
                runtimeVariables,
                dataVariables: null,
                fixtures: fixtureCache,
                schemaNullMode: schemaNullMode);

            // True only if every evaluated assertion passed.
            allPassed = assertionResults.All(r => r.Passed);
        }

        // A failing post-response script marks the request as failed for run stats.
        if (postScript.ScriptFailure)
            allPassed = false;

        // Extract response variables
        Dictionary<string, string>? extractedVariables = null;
        // Extraction is skipped on transport errors, so the runtime variables keep their previous
        // values for the cases that follow.
        if (proxyResponse.Error is null && testCase.ResponseExtractions.Count > 0)
        {
            extractedVariables = _responseExtractionService.ExtractValues(
                testCase.ResponseExtractions,
                proxyResponse.StatusCode,
                proxyResponse.Headers,
                proxyResponse.Body);
        }

        // Body is always null here, so no response bodies are kept across iterations. A script
        // failure message takes the place of any proxy error in Error.
        return new TestCaseExecutionResultDto(
            StatusCode: proxyResponse.StatusCode,
            StatusText: proxyResponse.StatusText,
            Headers: proxyResponse.Headers,
            Body: null,
            ElapsedMilliseconds: proxyResponse.ElapsedMilliseconds,
            Error: postScript.ScriptFailure ? postScript.ScriptFailureMessage : proxyResponse.Error,
            ResolvedUrl: resolvedUrl,
            ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
            UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
            Passed: allPassed,
            AssertionResults: assertionResults,
            TestCaseId: testCase.PublicId,
            TestCaseName: testCase.Name,
            ExtractedVariables: extractedVariables,
            PreRequestScriptOutput: prepared.PreRequestScriptOutput,
            PreRequestScriptError: prepared.PreRequestScriptError,
            PostResponseScriptOutput: postScript.Output,
            PostResponseScriptError: postScript.Error);
    }
}
