/*
 * Validates examples attached to an endpoint's responses, request body and parameters. Each
 * example string is parsed as JSON and evaluated by the shared ValidateExampleAgainstSchema helper
 * of the schema example rule. Response and body schemas come from ResolveSchemaJson, which prefers
 * a referenced schema in the context over inline JSON; parameters get a minimal schema built from
 * their type and format. Items without an example or without a resolvable schema are skipped, and
 * each failing example yields one warning with its first error.
 */
using System.Text.Json;
using Json.Schema;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Examples on responses, request bodies, and parameters must validate against their schemas.
/// </summary>
public class MediaExamplesMustValidateAgainstSchemaRule : EndpointRule
{
    public override string Id => "media-examples-must-validate-against-schema";
    public override string Name => "Media type examples must validate against schema";
    public override string Description =>
        "Example values on responses, request bodies, and parameters must conform to their associated schema.";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(
        Endpoint endpoint, ValidationContext context)
    {
        // Builds the label used in every message, e.g. method Get with path /pets gives "GET
        // /pets".
        var endpointLabel = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}";

        // Check response examples
        foreach (var response in endpoint.Responses)
        {
            if (string.IsNullOrWhiteSpace(response.Example))
                continue;

            // A response that has an example but no schema is skipped silently.
            var schemaJson = ResolveSchemaJson(response.SchemaId, response.SchemaJson, context);
            if (schemaJson is null)
                continue;

            var errors = ValidateExample(response.Example, schemaJson);
            if (errors.Count > 0)
            {
                yield return CreateViolation(endpoint,
                    $"Response {response.StatusCode} example in '{endpointLabel}' does not match schema: {errors[0]}");
            }
        }

        // Check request body example
        if (endpoint.RequestBody is not null && !string.IsNullOrWhiteSpace(endpoint.RequestBody.Example))
        {
            // The request body follows the same reference-then-inline resolution as responses;
            // with no schema it is skipped.
            var schemaJson = ResolveSchemaJson(endpoint.RequestBody.SchemaId,
                                                endpoint.RequestBody.SchemaJson, context);
            if (schemaJson is not null)
            {
                var errors = ValidateExample(endpoint.RequestBody.Example, schemaJson);
                if (errors.Count > 0)
                {
                    yield return CreateViolation(endpoint,
                        $"Request body example in '{endpointLabel}' does not match schema: {errors[0]}");
                }
            }
        }

        // Check parameter examples against their inline schema info
        foreach (var param in endpoint.Parameters)
        {
            if (string.IsNullOrWhiteSpace(param.Example))
                continue;

            // A parameter's schema is its type plus an optional format only; e.g. Integer with
            // format int32 gives {"type":"integer","format":"int32"}.
            var inlineSchemaJson = BuildParameterSchemaJson(param.SchemaType, param.SchemaFormat);
            if (inlineSchemaJson is null)
                continue;

            // Parameter examples must be JSON text, so a string parameter's example needs quotes;
            // a bare word such as abc is reported as invalid JSON.
            var errors = ValidateExample(param.Example, inlineSchemaJson);
            if (errors.Count > 0)
            {
                yield return CreateViolation(endpoint,
                    $"Parameter '{param.Name}' example in '{endpointLabel}' does not match schema: {errors[0]}");
            }
        }
    }

    private static string? ResolveSchemaJson(long? schemaId, string? inlineSchemaJson, ValidationContext context)
    {
        // Prefer the referenced schema if available
        if (schemaId.HasValue)
        {
            // Lookup is by Id in context.Schemas; a missing or blank referenced schema falls
            // through to the inline JSON rather than failing.
            var referencedSchema = context.Schemas.FirstOrDefault(s => s.Id == schemaId.Value);
            if (referencedSchema is not null && !string.IsNullOrWhiteSpace(referencedSchema.JsonSchema))
                return referencedSchema.JsonSchema;
        }

        // With neither source available, null tells the caller to skip the item.
        if (!string.IsNullOrWhiteSpace(inlineSchemaJson))
            return inlineSchemaJson;

        return null;
    }

    /// <summary>
    /// Types outside the six listed map to null, which makes the caller skip that parameter.
    /// </summary>
    private static string? BuildParameterSchemaJson(SchemaType schemaType, string? schemaFormat)
    {
        var typeName = schemaType switch
        {
            SchemaType.String => "string",
            SchemaType.Integer => "integer",
            SchemaType.Number => "number",
            SchemaType.Boolean => "boolean",
            SchemaType.Array => "array",
            SchemaType.Object => "object",
            _ => (string?)null
        };

        if (typeName is null)
            return null;

        if (!string.IsNullOrWhiteSpace(schemaFormat))
            return $"{{\"type\":\"{typeName}\",\"format\":\"{schemaFormat}\"}}";

        return $"{{\"type\":\"{typeName}\"}}";
    }

    /// <summary>
    /// Example text that is not JSON yields a single fixed error and is never evaluated.
    /// </summary>
    private static List<string> ValidateExample(string example, string schemaJson)
    {
        JsonElement exampleElement;
        try
        {
            exampleElement = JsonDocument.Parse(example).RootElement;
        }
        catch
        {
            return ["Example is not valid JSON"];
        }

        return ExamplesMustValidateAgainstSchemaRule.ValidateExampleAgainstSchema(exampleElement, schemaJson);
    }
}
