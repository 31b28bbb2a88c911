/*
 * Immutable record holding one test case's full run result, including response data, assertion
 * results, extracted variables, and the output and error of each script.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// The last four parameters default to null, so callers can leave out the resolved request and the
/// response size.
/// </summary>
public record TestResultDetailDto(
    Guid Id,
    Guid TestCaseId,
    string TestCaseName,
    int Order,
    bool? Passed,
    int? StatusCode,
    string? StatusText,
    long? ElapsedMs,
    string? Error,
    Dictionary<string, string>? ResponseHeaders,
    string? ResponseBody,
    IReadOnlyList<AssertionResultDto> AssertionResults,
    Dictionary<string, string> ExtractedVariables,
    List<string> PreRequestScriptOutput,
    string? PreRequestScriptError,
    List<string> PostResponseScriptOutput,
    string? PostResponseScriptError,
    DateTime CreatedAt,
    string? ResolvedRequestUrl = null,
    Dictionary<string, string>? ResolvedRequestHeaders = null,
    string? ResolvedRequestBody = null,
    long? ResponseSizeBytes = null);
