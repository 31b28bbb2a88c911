/*
 * Checks example values embedded in a schema's JSON against that schema using the Json.Schema
 * library. ValidateSchema parses the text, validates a root-level example against the whole
 * schema, then validates each direct property's example against that property's own sub-schema.
 * ValidateExampleAgainstSchema does the evaluation and returns readable error strings; the media
 * example rule also calls it. At most one violation per example is yielded, carrying only the
 * first error.
 */
using System.Text.Json;
using Json.Schema;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Examples defined within schemas must validate against their schema.
/// </summary>
public class ExamplesMustValidateAgainstSchemaRule : SchemaRule
{
    public override string Id => "examples-must-validate-against-schema";
    public override string Name => "Schema examples must validate against schema";
    public override string Description =>
        "Example values defined within a JSON Schema must conform to the schema definition.";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSchema(
        Entities.Schema schema, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(schema.JsonSchema))
            yield break;

        JsonElement root;
        try
        {
            // Blank or unparsable schema text yields nothing rather than a violation.
            root = JsonDocument.Parse(schema.JsonSchema).RootElement;
        }
        catch
        {
            yield break;
        }

        // Check 'example' at top level
        if (root.TryGetProperty("example", out var exampleEl))
        {
            // The root example is checked against the full schema text, so the constraints of
            // every property apply to it.
            var errors = ValidateExampleAgainstSchema(exampleEl, schema.JsonSchema);
            if (errors.Count > 0)
            {
                // Only errors[0] is reported; further errors for the same example are dropped.
                yield return CreateViolation(schema,
                    $"Schema '{schema.Name}' example does not match schema: {errors[0]}");
            }
        }

        // Check 'example' on each property
        if (root.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Object
                    && prop.Value.TryGetProperty("example", out var propExample))
                {
                    // The property's raw JSON becomes a standalone schema, so only keywords
                    // written on that property apply to its example.
                    var propSchemaJson = prop.Value.GetRawText();
                    var errors = ValidateExampleAgainstSchema(propExample, propSchemaJson);
                    if (errors.Count > 0)
                    {
                        yield return CreateViolation(schema,
                            $"Property '{prop.Name}' in schema '{schema.Name}' has an invalid example: {errors[0]}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns an empty list when the example is valid or when the schema text cannot be parsed or
    /// evaluated, since the catch swallows every exception; a schema that fails to load therefore
    /// never produces a violation.
    /// </summary>
    internal static List<string> ValidateExampleAgainstSchema(JsonElement example, string schemaJson)
    {
        var errors = new List<string>();
        try
        {
            var schema = JsonSchema.FromText(schemaJson);
            // List output flattens the results into Details, one entry per evaluated location,
            // which the loop below reads.
            var options = new EvaluationOptions { OutputFormat = OutputFormat.List };
            var results = schema.Evaluate(example, options);

            if (!results.IsValid)
            {
                var detailedResults = results.Details;
                foreach (var detail in detailedResults)
                {
                    if (!detail.IsValid && detail.Errors is not null)
                    {
                        foreach (var error in detail.Errors)
                        {
                            // An empty instance location means the root of the example and is
                            // shown as "/"; a bad value under property age reads "/age <message>".
                            var location = detail.InstanceLocation.ToString();
                            if (string.IsNullOrEmpty(location))
                                location = "/";
                            errors.Add($"{location} {error.Value}");
                        }
                    }
                }
                // Ensures that an invalid result always yields at least one message, even when no
                // detail carried errors.
                if (errors.Count == 0)
                    errors.Add("example does not match schema");
            }
        }
        catch
        {
            // Schema parsing/evaluation failure -- skip
        }
        return errors;
    }
}
