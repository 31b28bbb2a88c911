using Qualetro.Modules.Projects.Contracts.Dtos;

using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Replaces <c>{{variable}}</c> and <c>${variable}</c> placeholders in arbitrary
/// text with values from the provided environment variables. Used by endpoint
/// adapters to substitute variables in imported OpenAPI specs and auth configs
/// before building TestRequestDto.
///
/// Supports three variable scoping levels:
/// - Environment variables (persisted via API)
/// - Runtime variables (chained, in-process via API Test Scenarios)
/// - Data set variables (row-scoped, from CSV/JSON data files in Test Suites)
///
/// Precedence (highest to lowest): envVariables > runtimeVariables > dataVariables
/// </summary>
public interface IVariableSubstitutionService
{
    /// <summary>
    /// Returns the template with every known placeholder substituted, plus
    /// the names of variables that were not defined. Empty list = success.
    /// </summary>
    (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> variables);

    /// <summary>
    /// Returns headers with substituted values and unresolved variable names.
    /// IsSecret flag is PRESERVED from the input — the substitution service
    /// does not mask values. Masking is the caller's responsibility (usually
    /// a UI concern applied at response time).
    /// </summary>
    (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> variables);

    /// <summary>
    /// Substitutes variables with runtime variables taking priority over env vars.
    /// Used by API Test Scenarios for chained request variable support.
    /// </summary>
    (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables);

    (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables);

    /// <summary>
    /// Substitutes variables with data set variables taking lowest priority.
    /// Used by Test Suite data-driven execution where each iteration injects
    /// a row of data file values.
    /// </summary>
    (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables);

    (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables);

    /// <summary>
    /// Full substitution with fixture support. When fixtures are provided, expressions
    /// matching {{fixture.path}} or {{fixture.path | pipes}} are resolved from loaded
    /// fixture data before falling through to env/runtime/data variables.
    /// </summary>
    (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables,
        FixtureCache? fixtures,
        IDictionary<string, string>? consumedVariables = null);

    (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables,
        FixtureCache? fixtures,
        IDictionary<string, string>? consumedVariables = null);
}
