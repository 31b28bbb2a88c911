/*
 * Finds a test case inside one project and then prepares, runs and scores a single HTTP request
 * for it. A test case is loaded only when its suite belongs to the resolved project. Its request
 * is built by applying the linked endpoint's spec base path and then substituting variables into
 * the URL, the body and the headers. An optional pre-request script may then rewrite the request.
 * After the response arrives, an optional post-response script runs, enabled assertions are
 * evaluated against the endpoint contract, and everything is folded into one
 * `TestCaseExecutionResultDto`. The caller's `runtimeVariables` dictionary is shared state: both
 * scripts write into it, so later requests that use the same dictionary see those values.
 * `PrepareRequest`, `EvaluateResponseAsync` and `BuildResult` dereference `RequestConfig` with
 * `!`, so they expect a test case that has passed `LoadValidatedTestCaseAsync`.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Shared per-test-case request preparation, script execution, and result building logic.
/// </summary>
public class TestRequestPreparationService : ITestRequestPreparationService
{
    /// <summary>
    /// Test cases and testing settings come from this context, while `_projectsDbContext` is used
    /// only to turn a project public id into its internal id.
    /// </summary>
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IVariableSubstitutionService _variableSubstitutionService;
    private readonly IScriptExecutionService _scriptExecutionService;
    private readonly IAssertionEvaluationService _assertionEvaluationService;
    private readonly IApiDesignModule _apiDesignModule;

    public TestRequestPreparationService(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IVariableSubstitutionService variableSubstitutionService,
        IScriptExecutionService scriptExecutionService,
        IAssertionEvaluationService assertionEvaluationService,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _variableSubstitutionService = variableSubstitutionService;
        _scriptExecutionService = scriptExecutionService;
        _assertionEvaluationService = assertionEvaluationService;
        _apiDesignModule = apiDesignModule;
    }

    /// <summary>
    /// Resolves the project from its public id and organization first, then loads the test case
    /// without change tracking. The filtered includes keep only non-deleted headers and enabled,
    /// non-deleted assertions, with the assertions ordered by `Order`.
    /// </summary>
    public async Task<TestCase> LoadValidatedTestCaseAsync(
        Guid projectPublicId, Guid testCasePublicId, long organizationId, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(projectPublicId, organizationId, cancellationToken);

        // The filter also requires the suite's `ProjectId` to match, so a test case that exists in
        // a different project yields the same not-found error as a missing one. `AsSplitQuery`
        // loads the header and assertion collections in separate queries, which avoids multiplying
        // joined rows.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .AsSplitQuery()
            .Include(tc => tc.TestSuite)
            .Include(tc => tc.RequestConfig!)
                .ThenInclude(rc => rc.Headers.Where(h => !h.IsDeleted))
            .Include(tc => tc.Assertions.Where(a => !a.IsDeleted && a.IsEnabled).OrderBy(a => a.Order))
            .FirstOrDefaultAsync(tc => tc.PublicId == testCasePublicId && !tc.IsDeleted && tc.TestSuite.ProjectId == projectId, cancellationToken);
        if (testCase == null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // Every later step uses `RequestConfig!`, so a test case without one is rejected here
        // rather than failing during preparation.
        if (testCase.RequestConfig == null)
        {
            throw new ValidationException("Test case has no request configuration.", "NO_REQUEST_CONFIG");
        }

        return testCase;
    }

    public async Task<SchemaNullMode> GetSchemaNullModeAsync(
        long projectId, CancellationToken cancellationToken = default)
    {
        // When the project has no settings row, `FirstOrDefaultAsync` over the projected enum
        // returns its default value, so the caller always gets a mode.
        var settings = await _dbContext.TestingSettings
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId)
            .Select(s => s.SchemaNullMode)
            .FirstOrDefaultAsync(cancellationToken);
        return settings;
    }

    public async Task<string?> ResolveSpecBasePathAsync(long? linkedEndpointId, CancellationToken cancellationToken)
    {
        if (!linkedEndpointId.HasValue)
        {
            return null;
        }

        return await _apiDesignModule.GetSpecBasePathByEndpointIdAsync(linkedEndpointId.Value, cancellationToken);
    }

    /// <summary>
    /// Makes one sequential call per distinct endpoint id. For example, the ids [5, 5, 7] produce
    /// two calls and the keys 5 and 7. A null base path is still stored, so a key that is present
    /// means the endpoint was looked up even if it had no base path. Empty input gives an empty
    /// dictionary.
    /// </summary>
    public async Task<Dictionary<long, string?>> PreloadSpecBasePathsAsync(
        IEnumerable<long> linkedEndpointIds, CancellationToken cancellationToken)
    {
        var basePaths = new Dictionary<long, string?>();
        foreach (var endpointId in linkedEndpointIds.Distinct())
        {
            basePaths[endpointId] = await _apiDesignModule.GetSpecBasePathByEndpointIdAsync(endpointId, cancellationToken);
        }

        return basePaths;
    }

    /// <summary>
    /// Built the same way as the base-path map. The result can be passed to `EvaluateResponseAsync`
    /// as `preloadedContracts` so a run does not fetch the same contract once per test case.
    /// </summary>
    public async Task<Dictionary<long, EndpointContractDto?>> PreloadEndpointContractsAsync(
        IEnumerable<long> linkedEndpointIds, CancellationToken cancellationToken)
    {
        var contracts = new Dictionary<long, EndpointContractDto?>();
        foreach (var endpointId in linkedEndpointIds.Distinct())
        {
            contracts[endpointId] =
                await _apiDesignModule.GetEndpointContractAsync(endpointId, cancellationToken);
        }

        return contracts;
    }

    public PreparedRequest PrepareRequest(
        TestCase testCase,
        IReadOnlyList<EnvironmentVariableDto> variables,
        Dictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        bool resolveRelativeUrlAgainstBaseUrl,
        IReadOnlyDictionary<string, string>? dataVariables = null,
        string? basePath = null)
    {
        var requestConfig = testCase.RequestConfig!;
        // The keys in `variables` must be unique, because a duplicate key makes `ToDictionary`
        // throw `ArgumentException`.
        var envVars = variables.ToDictionary(v => v.Key, v => v.Value);
        List<string>? preScriptDiagnostics = null;

        string? preScriptError = null;

        // Apply the linked endpoint's spec base path (if any) before variable
        // substitution so that `{{$faker.*}}` tokens written inside the path segment
        // are still resolved when the URL is processed below
        var fullUrl = RequestUrlResolver.ApplyBasePath(requestConfig.Url, basePath);

        // Substitute variables in URL (tracking unresolved). consumedVariables accumulates
        // across URL -> Body -> Headers, while the unresolved lists are captured per-section.
        var consumedVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // `consumedVariables` uses a case-insensitive key comparer, so `Token` and `token` count
        // as one consumed variable across the URL, the body and the headers.
        var (resolvedUrl, urlUnresolved) = _variableSubstitutionService.Substitute(
            fullUrl, variables, runtimeVariables, dataVariables, fixtureCache, consumedVariables);

        // Resolve relative URLs against `{{baseUrl}}` AFTER substitution so the
        // prefix sees the project's configured base URL. Imports keep relative URLs
        // relative (the concrete origin lives in `{{baseUrl}}`); builder executions
        // already start with `{{baseUrl}}` and pass the relative fallback untouched.
        if (resolveRelativeUrlAgainstBaseUrl)
        {
            resolvedUrl = RequestUrlResolver.ResolveAgainstBaseUrl(resolvedUrl, variables);
        }

        // Substitute variables in body (tracking unresolved)
        var (resolvedBody, bodyUnresolved) = _variableSubstitutionService.Substitute(
            requestConfig.Body, variables, runtimeVariables, dataVariables, fixtureCache, consumedVariables);

        // Build headers list ordered by Order; the enabled flag is passed on to substitution.
        var headerList = requestConfig.Headers
            .OrderBy(h => h.Order)
            .Select(h => (h.Name, h.Value, h.IsEnabled))
            .ToList();

        // Headers are substituted after the body, in ascending `Order`, and the same
        // consumed-variable dictionary keeps accumulating.
        var (resolvedHeaders, headerUnresolved) = _variableSubstitutionService.SubstituteHeaders(
            headerList, variables, runtimeVariables, dataVariables, fixtureCache, consumedVariables);

        // Add content type if not already in headers
        if (!string.IsNullOrEmpty(requestConfig.ContentType) && !resolvedHeaders.ContainsKey("Content-Type"))
        {
            // `ContentType` is added only when substitution produced no `Content-Type` key, so a
            // header the user set explicitly wins over the configured content type.
            resolvedHeaders["Content-Type"] = requestConfig.ContentType;
        }

        if (!string.IsNullOrWhiteSpace(requestConfig.PreRequestScript))
        {
            // The script receives the already-substituted URL, body and headers. Any edits it
            // makes to this context object are read back after it succeeds.
            var preRequestContext = new PreRequestScriptContext
            {
                Url = resolvedUrl,
                Method = requestConfig.Method,
                Body = resolvedBody,
                Headers = resolvedHeaders,
                EnvVariables = envVars,
                RuntimeVariables = runtimeVariables,
            };

            var preRequestResult = _scriptExecutionService.ExecutePreRequestScript(
                requestConfig.PreRequestScript, preRequestContext);

            // Empty console output becomes null, so an absent list means the script printed
            // nothing.
            preScriptDiagnostics = preRequestResult.ConsoleOutput.Count > 0
                ? preRequestResult.ConsoleOutput
                : null;
            // The error text is kept even when the script reports success, so it still reaches the
            // final result.
            preScriptError = preRequestResult.Error;

            // When the script fails, preparation stops with a ready-made failure result: status 0,
            // elapsed time 0, passed set to false and an empty unresolved list. Any variables the
            // script set are not copied into `runtimeVariables`, because that merge happens only
            // on the success path.
            if (!preRequestResult.Success)
            {
                return new PreparedRequest(
                    resolvedUrl, resolvedBody, resolvedHeaders, new List<string>(),
                    preScriptDiagnostics, preScriptError,
                    FailureResult: new TestCaseExecutionResultDto(
                        0,
                        null,
                        new Dictionary<string, string>(),
                        null,
                        0,
                        "Pre-request script failed: " + preRequestResult.Error,
                        resolvedUrl,
                        requestConfig.Method.ToUpperInvariant(),
                        null,
                        false,
                        null,
                        testCase.PublicId,
                        testCase.Name,
                        null,
                        preScriptDiagnostics,
                        preScriptError,
                        null,
                        null,
                        new Dictionary<string, string>(resolvedHeaders),
                        resolvedBody,
                        null,
                        null,
                        false,
                        consumedVariables.Count > 0 ? consumedVariables : null,
                        false),
                    ConsumedVariables: consumedVariables.Count > 0 ? consumedVariables : null);
            }

            // Picks up any URL, body or header changes the pre-request script made to its context.
            resolvedUrl = preRequestContext.Url;
            resolvedBody = preRequestContext.Body;
            resolvedHeaders = preRequestContext.Headers;

            // Variables set by the script overwrite existing runtime entries with the same key.
            // They are visible to later requests that share this dictionary.
            foreach (var kvp in preRequestResult.SetVariables)
            {
                runtimeVariables[kvp.Key] = kvp.Value;
            }
        }

        // Combines the unresolved names from the URL, body and headers without case-sensitive
        // duplicates. For example, `Token` from the URL and `token` from a header yield only
        // `Token`, because `Distinct` keeps the first one seen. The list reflects substitution
        // only, not any later script edits.
        var allUnresolvedList = urlUnresolved.Concat(bodyUnresolved).Concat(headerUnresolved)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // `ConsumedVariables` is null rather than empty when no variable was used, matching the
        // failure path.
        return new PreparedRequest(
            resolvedUrl,
            resolvedBody,
            resolvedHeaders,
            allUnresolvedList,
            preScriptDiagnostics,
            preScriptError,
            FailureResult: null,
            ConsumedVariables: consumedVariables.Count > 0 ? consumedVariables : null);
    }

    /// <summary>
    /// Returns an empty outcome when there is no script or when the request itself errored, so a
    /// script never runs against a missing response.
    /// </summary>
    public PostResponseScriptOutcome RunPostResponseScript(
        RequestConfig requestConfig,
        int statusCode,
        IReadOnlyDictionary<string, string> responseHeaders,
        string? responseBody,
        long elapsedMilliseconds,
        bool requestErrored,
        IReadOnlyList<EnvironmentVariableDto> variables,
        Dictionary<string, string> runtimeVariables)
    {
        if (string.IsNullOrWhiteSpace(requestConfig.PostResponseScript) || requestErrored)
        {
            return new PostResponseScriptOutcome(null, null, false, null);
        }

        // The same unique-key requirement applies to `variables` here as in `PrepareRequest`.
        var envVars = variables.ToDictionary(v => v.Key, v => v.Value);
        var postResponseContext = new PostResponseScriptContext
        {
            StatusCode = statusCode,
            Headers = responseHeaders,
            Body = responseBody,
            ElapsedMs = elapsedMilliseconds,
            EnvVariables = envVars,
            RuntimeVariables = runtimeVariables,
        };

        var result = _scriptExecutionService.ExecutePostResponseScript(
            requestConfig.PostResponseScript, postResponseContext);

        List<string>? output = result.ConsoleOutput.Count > 0 ? result.ConsoleOutput : null;
        string? error = result.Error;
        bool scriptFailure = false;
        string? scriptFailureMessage = null;

        // Variables and the fail flag are honoured only when the script succeeds. A script that
        // throws reports `Error`, but `ScriptFailure` stays false and `runtimeVariables` is left
        // untouched.
        if (result.Success)
        {
            foreach (var kvp in result.SetVariables)
            {
                runtimeVariables[kvp.Key] = kvp.Value;
            }

            if (result.ShouldFail)
            {
                scriptFailure = true;
                scriptFailureMessage = result.FailureMessage;
            }
        }

        return new PostResponseScriptOutcome(output, error, scriptFailure, scriptFailureMessage);
    }

    /// <summary>
    /// Resolves the endpoint contract and runs the assertions, returning the assertion results and
    /// a pass flag.
    /// </summary>
    public async Task<ResponseEvaluation> EvaluateResponseAsync(
        TestCase testCase,
        int statusCode,
        Dictionary<string, string> responseHeaders,
        string? responseBody,
        long elapsedMilliseconds,
        bool requestErrored,
        IReadOnlyList<EnvironmentVariableDto> variables,
        IReadOnlyDictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? dataVariables = null,
        SchemaNullMode schemaNullMode = default,
        IReadOnlyDictionary<long, EndpointContractDto?>? preloadedContracts = null)
    {
        EndpointContractDto? endpoint = null;
        if (testCase.LinkedEndpointId.HasValue)
        {
            // A preloaded entry is used even if its value is null, because `TryGetValue` still
            // returns true. A fetch happens only when there is no map or the id is missing from
            // it.
            if (preloadedContracts is null
                || !preloadedContracts.TryGetValue(testCase.LinkedEndpointId.Value, out endpoint))
            {
                endpoint = await _apiDesignModule.GetEndpointContractAsync(
                    testCase.LinkedEndpointId.Value, cancellationToken);
            }
        }

        IReadOnlyList<AssertionResultDto>? assertionResults = null;
        bool? passed;
        // The pass decision has three cases. An errored request gives false with no assertion
        // results. A request with no assertions gives true. Otherwise every assertion must pass,
        // so three results with one failure give false.
        if (!requestErrored && testCase.Assertions.Count > 0)
        {
            assertionResults = await _assertionEvaluationService.Evaluate(
                testCase.Assertions, statusCode, responseHeaders, responseBody,
                elapsedMilliseconds, endpoint, variables, runtimeVariables,
                dataVariables, fixtureCache, schemaNullMode);
            passed = assertionResults.All(r => r.Passed);
        }
        else if (!requestErrored)
        {
            passed = true;
        }
        else
        {
            passed = false;
        }

        return new ResponseEvaluation(assertionResults, passed);
    }

    /// <summary>
    /// Merges the prepared request, the response, the post-script outcome and the assertion verdict
    /// into the final result.
    /// </summary>
    public TestCaseExecutionResultDto BuildResult(
        TestCase testCase,
        int statusCode,
        string? statusText,
        Dictionary<string, string> responseHeaders,
        string? responseBody,
        long elapsedMilliseconds,
        string? responseError,
        PreparedRequest prepared,
        PostResponseScriptOutcome postScript,
        IReadOnlyList<AssertionResultDto>? assertionResults,
        bool? passed,
        string resolvedUrl,
        Dictionary<string, string> resolvedHeaders,
        string? resolvedBody,
        Dictionary<string, string> runtimeVariables,
        TimingBreakdownDto? timingBreakdown)
    {
        // A failure requested by the post-response script overrides the assertion verdict, even
        // when every assertion passed.
        if (postScript.ScriptFailure)
        {
            passed = false;
        }

        // The not-implemented check is skipped when the script forced a failure. It receives
        // whether a response error occurred as a boolean.
        bool notImplemented = !postScript.ScriptFailure
                              && NotImplementedDetector.IsNotImplemented(
                                  testCase, statusCode, responseError is not null);

        // An empty runtime-variable map is reported as null rather than as an empty object.
        var runtimeVarsResult = runtimeVariables.Count > 0 ? runtimeVariables : null;

        // The reported error is the script's failure message when the script failed, and otherwise
        // `responseError`. The resolved headers are copied into a new dictionary. The body size is
        // counted in UTF-8 bytes, so "é" counts as 2 bytes.
        return new TestCaseExecutionResultDto(
            statusCode,
            statusText,
            responseHeaders,
            responseBody,
            elapsedMilliseconds,
            postScript.ScriptFailure ? postScript.ScriptFailureMessage : responseError,
            resolvedUrl,
            testCase.RequestConfig!.Method.ToUpperInvariant(),
            prepared.AllUnresolved.Count > 0 ? prepared.AllUnresolved : null,
            passed,
            assertionResults,
            testCase.PublicId,
            testCase.Name,
            runtimeVarsResult,
            prepared.PreRequestScriptOutput,
            prepared.PreRequestScriptError,
            postScript.Output,
            postScript.Error,
            new Dictionary<string, string>(resolvedHeaders),
            resolvedBody,
            responseBody is not null ? System.Text.Encoding.UTF8.GetByteCount(responseBody) : null,
            timingBreakdown,
            notImplemented,
            prepared.ConsumedVariables,
            false);
    }
}
