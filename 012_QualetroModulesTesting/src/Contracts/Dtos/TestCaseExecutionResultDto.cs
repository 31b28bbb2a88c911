namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Result of executing a test case request including response details.
/// </summary>
public record TestCaseExecutionResultDto(
    int StatusCode,
    string StatusText,
    Dictionary<string, string> Headers,
    string Body,
    long ElapsedMilliseconds,
    string? Error,
    string? ResolvedUrl,
    string? ResolvedMethod,
    List<string> UnresolvedVariables,
    bool? Passed,
    IReadOnlyList<AssertionResultDto> AssertionResults,
    Guid? TestCaseId = null,
    string? TestCaseName = null,
    IReadOnlyDictionary<string, string>? ExtractedVariables = null,
    List<string>? PreRequestScriptOutput = null,
    string? PreRequestScriptError = null,
    List<string>? PostResponseScriptOutput = null,
    string? PostResponseScriptError = null,
    Dictionary<string, string>? ResolvedHeaders = null,
    string? ResolvedBody = null,
    long? ResponseSizeBytes = null,
    TimingBreakdownDto? TimingBreakdown = null,
    bool IsPending = false,
    IReadOnlyDictionary<string, string>? ConsumedVariables = null,
    bool IsBlocked = false);
