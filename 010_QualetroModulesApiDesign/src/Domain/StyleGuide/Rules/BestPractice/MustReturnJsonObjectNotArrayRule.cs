/*
 * Warns when a GET endpoint's 200 response schema declares a top-level array rather than an
 * object. ValidateEndpoint selects the response, and ReturnsArray parses its schema JSON and reads
 * the root type property.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Schemas;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class MustReturnJsonObjectNotArrayRule : EndpointRule
{
    public override string Id => "must-return-json-object-not-array";
    public override string Name => "Success responses should return an object, not a bare array";

    public override string Description =>
        "Top-level API responses should be JSON objects for extensibility, not bare arrays.";

    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        if (endpoint.Method != HttpMethodType.Get)
            yield break;

        // Only status 200 exactly is checked, so a 201 or 206 returning an array is not flagged.
        // If there are several 200 responses, the first in list order is used.
        var successResponse = endpoint.Responses.FirstOrDefault(r => r.StatusCode == 200);
        if (successResponse is null || string.IsNullOrWhiteSpace(successResponse.SchemaJson))
            yield break;

        if (ReturnsArray(successResponse.SchemaJson))
        {
            yield return CreateViolation(endpoint, "200 response returns a bare array. Wrap it in an object for extensibility (e.g., { \"items\": [...], \"totalCount\": 42 }).");
        }
    }

    /// <summary>
    /// Returns false when the JSON cannot be parsed or the root has no type property, so a
    /// malformed schema never produces a violation.
    /// </summary>
    private static bool ReturnsArray(string schemaJson)
    {
        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(schemaJson);
            return doc.RootElement.TryGetProperty("type", out var typeNode)
                   && JsonSchemaTypeReader.Declares(typeNode, "array");
        }
        catch
        {
            return false;
        }
    }
}
