using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Outcome of one scenario step within a scenario run; Passed is null for skipped, wait and error
/// rows.
/// </summary>
public class ScenarioStepResult : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestScenarioRunId { get; private set; }
    public long ScenarioStepId { get; private set; }
    public long? TestCaseId { get; private set; }
    public int Order { get; private set; }
    /// <summary>
    /// Null covers skipped, wait and error rows alike, so callers must also check WasSkipped and
    /// Error to tell them apart.
    /// </summary>
    public bool? Passed { get; private set; }
    /// <summary>
    /// True only for rows made by CreateSkipped.
    /// </summary>
    public bool WasSkipped { get; private set; }
    public string? SkipReason { get; private set; }
    public int? StatusCode { get; private set; }
    public string? StatusText { get; private set; }
    /// <summary>
    /// For wait rows this holds the configured wait rather than a measured time; error rows may
    /// leave it null.
    /// </summary>
    public long? ElapsedMs { get; private set; }
    public string? Error { get; private set; }
    public string? ResponseHeaders { get; private set; }
    public string? ResponseBody { get; private set; }
    public string? AssertionResults { get; private set; }
    public string? ExtractedVariables { get; private set; }
    public string? PreRequestScriptOutput { get; private set; }
    public string? PreRequestScriptError { get; private set; }
    public string? PostResponseScriptOutput { get; private set; }
    public string? PostResponseScriptError { get; private set; }
    public string? ResolvedRequestUrl { get; private set; }
    public string? ResolvedRequestHeaders { get; private set; }
    public string? ResolvedRequestBody { get; private set; }
    /// <summary>
    /// Null when the caller passes no size; CreateSuccess defaults it to null.
    /// </summary>
    public long? ResponseSizeBytes { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestScenarioRun TestScenarioRun { get; private set; } = null!;
    public ScenarioStep? ScenarioStep { get; private set; }
    public TestCase? TestCase { get; private set; }

    private ScenarioStepResult() { } // EF Core constructor

    /// <summary>
    /// A response with a status code was received; passed carries the test outcome and may be false
    /// even then.
    /// </summary>
    public static ScenarioStepResult CreateSuccess(
        long testScenarioRunId,
        long scenarioStepId,
        long testCaseId,
        int order,
        bool passed,
        int statusCode,
        string? statusText,
        long elapsedMs,
        string? responseHeaders,
        string? responseBody,
        string? assertionResults,
        string? extractedVariables,
        string? preRequestScriptOutput,
        string? preRequestScriptError,
        string? postResponseScriptOutput,
        string? postResponseScriptError,
        string? resolvedUrl = null,
        string? resolvedHeaders = null,
        string? resolvedBody = null,
        long? responseSizeBytes = null)
    {
        return new ScenarioStepResult
        {
            TestScenarioRunId = testScenarioRunId,
            ScenarioStepId = scenarioStepId,
            TestCaseId = testCaseId,
            Order = order,
            Passed = passed,
            StatusCode = statusCode,
            StatusText = statusText,
            ElapsedMs = elapsedMs,
            ResponseHeaders = responseHeaders,
            ResponseBody = responseBody,
            AssertionResults = assertionResults,
            ExtractedVariables = extractedVariables,
            PreRequestScriptOutput = preRequestScriptOutput,
            PreRequestScriptError = preRequestScriptError,
            PostResponseScriptOutput = postResponseScriptOutput,
            PostResponseScriptError = postResponseScriptError,
            ResolvedRequestUrl = resolvedUrl,
            ResolvedRequestHeaders = resolvedHeaders,
            ResolvedRequestBody = resolvedBody,
            ResponseSizeBytes = responseSizeBytes
        };
    }

    /// <summary>
    /// The request failed without a usable response; response and assertion fields stay null.
    /// </summary>
    public static ScenarioStepResult CreateError(
        long testScenarioRunId,
        long scenarioStepId,
        long? testCaseId,
        int order,
        string error,
        long? elapsedMs = null,
        string? preRequestScriptOutput = null,
        string? preRequestScriptError = null,
        string? resolvedUrl = null,
        string? resolvedHeaders = null,
        string? resolvedBody = null)
    {
        // Pre-request script output and the resolved request parts are kept with the error;
        // post-response script fields are never set here.
        return new ScenarioStepResult
        {
            TestScenarioRunId = testScenarioRunId,
            ScenarioStepId = scenarioStepId,
            TestCaseId = testCaseId,
            Order = order,
            Error = error,
            ElapsedMs = elapsedMs,
            PreRequestScriptOutput = preRequestScriptOutput,
            PreRequestScriptError = preRequestScriptError,
            ResolvedRequestUrl = resolvedUrl,
            ResolvedRequestHeaders = resolvedHeaders,
            ResolvedRequestBody = resolvedBody
        };
    }

    /// <summary>
    /// The step did not run: TestCaseId may be null, and no timing, status or response is stored.
    /// </summary>
    public static ScenarioStepResult CreateSkipped(
        long testScenarioRunId,
        long scenarioStepId,
        long? testCaseId,
        int order,
        string skipReason)
    {
        return new ScenarioStepResult
        {
            TestScenarioRunId = testScenarioRunId,
            ScenarioStepId = scenarioStepId,
            TestCaseId = testCaseId,
            Order = order,
            WasSkipped = true,
            SkipReason = skipReason
        };
    }

    /// <summary>
    /// A wait step that ran; its duration is recorded as the elapsed time.
    /// </summary>
    public static ScenarioStepResult CreateWait(
        long testScenarioRunId,
        long scenarioStepId,
        int order,
        int? waitDurationMs)
    {
        // TestCaseId stays null for wait rows, and a null duration leaves ElapsedMs null as well.
        return new ScenarioStepResult
        {
            TestScenarioRunId = testScenarioRunId,
            ScenarioStepId = scenarioStepId,
            Order = order,
            ElapsedMs = waitDurationMs
        };
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
