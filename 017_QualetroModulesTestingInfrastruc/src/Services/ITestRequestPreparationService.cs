using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Dtos = Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Extracted shared pipeline: fixture resolution → test case loading → URL/header/body substitution → response parsing → assertion evaluation.
/// This eliminates the duplicated code between TestCaseExecutionService and SuiteExecutionService.
/// </summary>
public interface ITestRequestPreparationService
{
    /// <summary>
    /// Loads a test case entity by public ID and validates it belongs to the correct organization and project.
    /// </summary>
    Task<TestCase> LoadValidatedTestCaseAsync(Guid projectPublicId, Guid testCasePublicId, long organizationId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the per-project schema-validation tolerance (SchemaNullMode).
    /// Project-scoped because toolchain compatibility (swagger2openapi/ApiDog) is a per-project property.
    /// Config-type-agnostic — every flow (single, suite, scenario, performance, monitor) honors it.
    /// Defaults to AllowNulls when the project is not found.
    /// </summary>
    Task<SchemaNullMode> GetSchemaNullModeAsync(long projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Substitutes environment variables into URL, headers, and body of a test case.
    /// Prepends environment BaseUrl when the URL is relative.
    /// </summary>
    PreparedRequest PrepareRequest(
        TestCase testCase,
        IReadOnlyList<Dtos.EnvironmentVariableDto> variables,
        Dictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        bool resolveRelativeUrlAgainstBaseUrl,
        IReadOnlyDictionary<string, string>? dataVariables = null,
        string? basePath = null);

    /// <summary>
    /// Resolves the BasePath from the linked endpoint's API specification.
    /// </summary>
    Task<string?> ResolveSpecBasePathAsync(long? linkedEndpointId, CancellationToken cancellationToken);

    /// <summary>
    /// Batch-preloads BasePaths for multiple linked endpoints in a single query.
    /// Use before a loop to avoid N+1 queries during suite/performance/monitor execution.
    /// </summary>
    Task<Dictionary<long, string?>> PreloadSpecBasePathsAsync(
        IEnumerable<long> linkedEndpointIds, CancellationToken cancellationToken);

    /// <summary>
    /// Batch-preloads linked endpoint contracts for multiple endpoint IDs in a single query.
    /// Use before a loop to avoid N+1 queries during suite/performance/monitor execution.
    /// </summary>
    Task<Dictionary<long, EndpointContractDto?>> PreloadEndpointContractsAsync(
        IEnumerable<long> linkedEndpointIds, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the test case's post-response script (Right Test Side) against a completed
    /// HTTP response. Script-extracted variables go to the per-run scoped dictionary;
    /// script-filtered fixtures mutate the case-local FixtureCache snapshot.
    /// When <paramref name="requestErrored"/> is true, assert() and setNextRequest() are
    /// rejected with a "post-error script may not retry/fail" error.
    /// </summary>
    PostResponseScriptOutcome RunPostResponseScript(
        RequestConfig requestConfig,
        int statusCode,
        IReadOnlyDictionary<string, string> responseHeaders,
        string responseBody,
        long elapsedMilliseconds,
        bool requestErrored,
        IReadOnlyList<Dtos.EnvironmentVariableDto> variables,
        Dictionary<string, string> runtimeVariables);

    /// <summary>
    /// Evaluates assertions against a completed HTTP response.
    /// </summary>
    Task<ResponseEvaluation> EvaluateResponseAsync(
        TestCase testCase,
        int statusCode,
        Dictionary<string, string> responseHeaders,
        string responseBody,
        long elapsedMilliseconds,
        bool requestErrored,
        IReadOnlyList<Dtos.EnvironmentVariableDto> variables,
        IReadOnlyDictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? dataVariables = null,
        SchemaNullMode schemaNullMode = SchemaNullMode.AllowNulls,
        IReadOnlyDictionary<long, EndpointContractDto?>? preloadedContracts = null);

    /// <summary>
    /// Builds the final TestCaseExecutionResultDto from prepared request + response + evaluation data.
    /// </summary>
    TestCaseExecutionResultDto BuildResult(
        TestCase testCase,
        int statusCode,
        string statusText,
        Dictionary<string, string> responseHeaders,
        string responseBody,
        long elapsedMilliseconds,
        string? responseError,
        PreparedRequest prepared,
        PostResponseScriptOutcome postScript,
        IReadOnlyList<AssertionResultDto> assertionResults,
        bool? passed,
        string? resolvedUrl,
        Dictionary<string, string>? resolvedHeaders,
        string? resolvedBody,
        Dictionary<string, string>? runtimeVariables,
        TimingBreakdownDto? timingBreakdown);
}
