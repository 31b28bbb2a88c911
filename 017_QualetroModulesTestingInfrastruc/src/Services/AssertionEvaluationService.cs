using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Evaluates enabled assertions in their Order. The expected value is substituted with the
/// variables, data row and fixtures first. Status, Latency, Body, Header and JsonPath compare an
/// actual value with the operator; SchemaValidation validates the body against the JSON schema in
/// the expected value; ResponseSchemaMatch and ResponseMatchesContract validate it against the
/// linked endpoint's response schema for the received status code.
/// </summary>
public class AssertionEvaluationService : IAssertionEvaluationService
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    private readonly IVariableSubstitutionService _variableSubstitution;

    public AssertionEvaluationService(IVariableSubstitutionService variableSubstitution)
    {
        _variableSubstitution = variableSubstitution;
    }

    public async Task<IReadOnlyList<AssertionResultDto>> Evaluate(
        IEnumerable<Assertion> assertions,
        int statusCode,
        Dictionary<string, string> headers,
        string body,
        long elapsedMs,
        EndpointContractDto? linkedEndpoint = null,
        IReadOnlyList<EnvironmentVariableDto>? envVariables = null,
        IReadOnlyDictionary<string, string>? runtimeVariables = null,
        IReadOnlyDictionary<string, string>? dataVariables = null,
        FixtureCache? fixtures = null,
        SchemaNullMode schemaNullMode = SchemaNullMode.AllowNulls)
    {
        var results = new List<AssertionResultDto>();
        foreach (var assertion in assertions.Where(a => a.IsEnabled && !a.IsDeleted).OrderBy(a => a.Order))
        {
            var target = assertion.Target ?? "";
            var expected = assertion.ExpectedValue is null
                ? ""
                : _variableSubstitution.Substitute(assertion.ExpectedValue, envVariables ?? [], runtimeVariables, dataVariables, fixtures).Result;

            string? actual;
            bool passed;
            string? error = null;
            try
            {
                switch (assertion.Type)
                {
                    case AssertionType.SchemaValidation:
                        (passed, actual, error) = await ValidateSchemaAsync(body, expected, null, schemaNullMode);
                        break;
                    case AssertionType.ResponseSchemaMatch:
                    case AssertionType.ResponseMatchesContract:
                        (passed, actual, error) = await ValidateContractAsync(
                            assertion.Type, statusCode, body, linkedEndpoint, schemaNullMode);
                        break;
                    default:
                        actual = ActualValue(assertion.Type, target, statusCode, headers, body, elapsedMs);
                        passed = Compare(assertion.Operator, actual, expected);
                        if (!passed)
                            error = $"Expected {Describe(assertion.Type, target)} {assertion.Operator} '{expected}', got '{actual ?? "(none)"}'.";
                        break;
                }
            }
            catch (Exception ex) when (ex is RegexMatchTimeoutException or ArgumentException or JsonException or FormatException)
            {
                actual = null;
                passed = false;
                error = ex.Message;
            }

            results.Add(new AssertionResultDto(
                assertion.PublicId,
                assertion.Type.ToString(),
                assertion.Operator.ToString(),
                target,
                expected,
                actual,
                passed,
                error));
        }

        return results;
    }

    private static string? ActualValue(
        AssertionType type, string target, int statusCode, Dictionary<string, string> headers, string body, long elapsedMs) =>
        type switch
        {
            AssertionType.Status => statusCode.ToString(CultureInfo.InvariantCulture),
            AssertionType.Latency => elapsedMs.ToString(CultureInfo.InvariantCulture),
            AssertionType.Body => body,
            AssertionType.Header => headers.FirstOrDefault(h => string.Equals(h.Key, target, StringComparison.OrdinalIgnoreCase)).Value,
            AssertionType.JsonPath => JsonPathValue(body, target),
            _ => null
        };

    private static string? JsonPathValue(string body, string path)
    {
        if (string.IsNullOrEmpty(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var element = JsonPathNavigator.Navigate(doc.RootElement, path);
            return element.HasValue ? JsonPathNavigator.ToStringValue(element.Value) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool Compare(AssertionOperator op, string? actual, string expected)
    {
        if (op == AssertionOperator.Exists)
            return actual is not null;
        if (actual is null)
            return op is AssertionOperator.NotEquals or AssertionOperator.NotContains;

        return op switch
        {
            AssertionOperator.Equals => ValuesEqual(actual, expected),
            AssertionOperator.NotEquals => !ValuesEqual(actual, expected),
            AssertionOperator.Contains => actual.Contains(expected, StringComparison.Ordinal),
            AssertionOperator.NotContains => !actual.Contains(expected, StringComparison.Ordinal),
            AssertionOperator.Regex => Regex.IsMatch(actual, expected, RegexOptions.None, RegexTimeout),
            AssertionOperator.LessThan => CompareNumbers(actual, expected) < 0,
            AssertionOperator.GreaterThan => CompareNumbers(actual, expected) > 0,
            AssertionOperator.LessThanOrEqual => CompareNumbers(actual, expected) <= 0,
            AssertionOperator.GreaterThanOrEqual => CompareNumbers(actual, expected) >= 0,
            _ => false
        };
    }

    /// <summary>Numbers compare by value ("200" equals "200.0"), anything else as exact text.</summary>
    private static bool ValuesEqual(string actual, string expected) =>
        TryNumber(actual, out var a) && TryNumber(expected, out var e) ? a == e : string.Equals(actual, expected, StringComparison.Ordinal);

    private static int CompareNumbers(string actual, string expected)
    {
        if (!TryNumber(actual, out var a) || !TryNumber(expected, out var e))
            throw new FormatException($"'{actual}' and '{expected}' must both be numbers for this comparison.");
        return a.CompareTo(e);
    }

    private static bool TryNumber(string value, out decimal number) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    private static string Describe(AssertionType type, string target) =>
        string.IsNullOrEmpty(target) ? type.ToString() : $"{type} '{target}'";

    private static async Task<(bool Passed, string? Actual, string? Error)> ValidateContractAsync(
        AssertionType type, int statusCode, string body, EndpointContractDto? endpoint, SchemaNullMode nullMode)
    {
        if (endpoint is null)
            return (false, null, "The test case has no linked endpoint contract.");

        var response = endpoint.ResponseSchemas.FirstOrDefault(r => r.StatusCode == statusCode);
        if (response is null)
        {
            // The contract assertion requires the status to be documented; the schema match only
            // checks bodies that have a schema.
            return type == AssertionType.ResponseMatchesContract
                ? (false, statusCode.ToString(CultureInfo.InvariantCulture), $"Status {statusCode} is not documented for {endpoint.Method} {endpoint.Path}.")
                : (true, statusCode.ToString(CultureInfo.InvariantCulture), null);
        }

        if (string.IsNullOrWhiteSpace(response.SchemaJson))
            return (true, statusCode.ToString(CultureInfo.InvariantCulture), null);

        return await ValidateSchemaAsync(body, response.SchemaJson, endpoint.ComponentSchemasJson, nullMode);
    }

    private static async Task<(bool Passed, string? Actual, string? Error)> ValidateSchemaAsync(
        string body, string schemaJson, string? componentSchemasJson, SchemaNullMode nullMode)
    {
        if (string.IsNullOrWhiteSpace(schemaJson))
            return (false, null, "No JSON schema to validate against.");

        // Component schemas are placed under components/schemas so "#/components/schemas/X"
        // references resolve inside the one document.
        var schemaNode = JsonNode.Parse(schemaJson) as JsonObject
            ?? throw new JsonException("The schema must be a JSON object.");
        if (!string.IsNullOrWhiteSpace(componentSchemasJson) && JsonNode.Parse(componentSchemasJson) is JsonObject components)
            schemaNode["components"] = new JsonObject { ["schemas"] = components };

        var schema = await JsonSchema.FromJsonAsync(schemaNode.ToJsonString());

        JToken token;
        try
        {
            token = JToken.Parse(string.IsNullOrEmpty(body) ? "null" : body);
        }
        catch (Newtonsoft.Json.JsonReaderException ex)
        {
            return (false, null, $"The response body is not valid JSON: {ex.Message}");
        }

        var errors = schema.Validate(token)
            .Where(e => nullMode != SchemaNullMode.AllowNulls || !IsNullAt(token, e.Path))
            .Select(e => $"{e.Path}: {e.Kind}")
            .ToList();

        return errors.Count == 0
            ? (true, "valid", null)
            : (false, "invalid", string.Join("; ", errors));
    }

    /// <summary>True when the value that a validation error points at is a JSON null.</summary>
    private static bool IsNullAt(JToken root, string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        var selector = path.TrimStart('#').TrimStart('/');
        var token = selector.Length == 0 ? root : root.SelectToken(selector);
        return token?.Type == JTokenType.Null;
    }
}
