/*
 * Immutable positional records describe one scenario run's timing, status and step counts, plus a
 * read-only list of per-step results.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// The four step counts are separate values; nothing here derives them from StepResults.
/// </summary>
public record TestScenarioRunDetailDto(
    Guid Id,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string Status,
    int TotalSteps,
    int PassedSteps,
    int FailedSteps,
    int SkippedSteps,
    IReadOnlyList<ScenarioStepResultDto> StepResults);

/// <summary>
/// Headers, assertion results, extracted variables and script output are all carried as plain
/// strings, and most fields are nullable.
/// </summary>
public record ScenarioStepResultDto(
    Guid Id,
    Guid StepId,
    Guid? TestCaseId,
    string? TestCaseName,
    int Order,
    bool? Passed,
    bool WasSkipped,
    string? SkipReason,
    int? StatusCode,
    string? StatusText,
    long? ElapsedMs,
    string? Error,
    string? ResponseBody,
    string? ResponseHeaders,
    string? AssertionResults,
    string? ExtractedVariables,
    string? PreRequestScriptOutput,
    string? PreRequestScriptError,
    string? PostResponseScriptOutput,
    string? PostResponseScriptError,
    string? ResolvedRequestUrl,
    string? ResolvedRequestHeaders,
    string? ResolvedRequestBody,
    long? ResponseSizeBytes);
