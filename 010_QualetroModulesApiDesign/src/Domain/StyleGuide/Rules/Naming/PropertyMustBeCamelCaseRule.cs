/*
 * Parses a schema's JSON text and reports one violation for each key of its top-level "properties"
 * object that fails the camelCase check; nested objects are not visited.
 */
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class PropertyMustBeCamelCaseRule : SchemaRule
{
    public override string Id => "property-must-be-camel-case";
    public override string Name => "Schema properties must use camelCase";
    public override string Description => "Object property names in schemas should use camelCase naming convention.";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSchema(Schema schema, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(schema.JsonSchema)) yield break;

        JsonElement root;
        try
        {
            root = JsonDocument.Parse(schema.JsonSchema).RootElement;
        }
        catch
        {
            // Blank or unparseable schema text yields no violations.
            yield break;
        }

        // A schema with no "properties" key, like a plain string schema, produces nothing.
        if (root.TryGetProperty("properties", out var properties))
        {
            // A "properties" value that is not an object, such as an array, ends validation
            // without a violation.
            if (properties.ValueKind != JsonValueKind.Object) yield break;

            foreach (var prop in properties.EnumerateObject())
            {
                if (!prop.Name.IsCamelCase())
                {
                    yield return CreateViolation(schema, $"Property '{prop.Name}' in schema '{schema.Name}' should be camelCase.");
                }
            }
        }
    }
}
