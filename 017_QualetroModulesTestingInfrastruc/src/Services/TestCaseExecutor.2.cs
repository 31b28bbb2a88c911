using System.Net;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Holds the prepared (variable-substituted) request data.
/// </summary>
public sealed record PreparedRequest(
    string ResolvedUrl,
    string? ResolvedBody,
    Dictionary<string, string> ResolvedHeaders,
    List<string> AllUnresolved,
    List<string>? PreRequestScriptOutput,
    string? PreRequestScriptError,
    TestCaseExecutionResultDto? FailureResult,
    Dictionary<string, string>? ConsumedVariables = null);

/// <summary>
/// Holds the result of evaluating the response (assertions + post-response scripts).
/// </summary>
public sealed record ResponseEvaluation(
    IReadOnlyList<AssertionResultDto> AssertionResults,
    bool? Passed);

/// <summary>
/// Holds the applied authentication data for request transport.
/// </summary>
public sealed record AppliedRequestAuth(
    Dictionary<string, string> Headers,
    string? Url,
    NetworkCredential? NtlmCredentials);

/// <summary>
/// Represents the outcome of post-response script execution.
/// </summary>
public sealed record PostResponseScriptOutcome(
    List<string> Output,
    string? Error,
    bool ScriptFailure,
    string? ScriptFailureMessage);
