/*
 * Carries one test case's recorded outcome for export: its order, pass state, HTTP status, timing,
 * error, response headers and body, assertion results, extracted variables and the output and
 * errors of its pre-request and post-response scripts.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// The List and Dictionary members stay mutable, and record equality compares them by reference,
/// not by content.
/// </summary>
public record TestResultExportDto(
    Guid Id,
    string TestCaseName,
    int Order,
    bool? Passed,
    int? StatusCode,
    string? StatusText,
    long? ElapsedMs,
    string? Error,
    Dictionary<string, string> ResponseHeaders,
    string? ResponseBody,
    IReadOnlyList<AssertionResultDto> AssertionResults,
    Dictionary<string, string> ExtractedVariables,
    // Script output
    List<string> PreRequestScriptOutput,
    string? PreRequestScriptError,
    List<string> PostResponseScriptOutput,
    string? PostResponseScriptError);
