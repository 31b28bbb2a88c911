/*
 * Parses a schema's JSON text and flags string enum values that fail the UPPER_SNAKE_CASE check.
 * It looks at the root schema and at each direct child of its "properties" object. ValidateSchema
 * does the parsing and walks those two levels, handing each element to CheckEnum. CheckEnum yields
 * one violation per offending value and names the property in the message when there is one.
 * Deeper nesting is not visited.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Schemas;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class EnumValuesMustBeUpperSnakeCaseRule : SchemaRule
{
    public override string Id => "enum-values-must-be-upper-snake-case";
    public override string Name => "Enum values must use UPPER_SNAKE_CASE";
    public override string Description => "String enum values in schemas should use UPPER_SNAKE_CASE naming convention.";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateSchema(Schema schema, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(schema.JsonSchema)) yield break;

        JsonElement root;
        // Text that fails to parse as JSON produces no violations rather than an exception.
        try { root = JsonDocument.Parse(schema.JsonSchema).RootElement; }
        catch { yield break; }

        foreach (var violation in CheckEnum(root, schema))
            yield return violation;

        if (root.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            foreach (var violation in CheckEnum(prop.Value, schema, prop.Name))
                yield return violation;
        }
    }

    private IEnumerable<Violation> CheckEnum(JsonElement element, Schema schema, string? propertyName = null)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("enum", out var enumProp)) yield break;
        if (enumProp.ValueKind != JsonValueKind.Array) yield break;

        // A missing "type" still lets the enum be checked; only a type whose base type reads as
        // something other than "string" skips it.
        if (element.TryGetProperty("type", out var typeProp) && JsonSchemaTypeReader.ReadBaseType(typeProp) != "string") yield break;

        foreach (var value in enumProp.EnumerateArray())
        {
            // Numbers, booleans and nulls inside the enum array are passed over.
            if (value.ValueKind != JsonValueKind.String) continue;
            var str = value.GetString()!;
            if (!str.IsUpperSnakeCase())
            {
                var location = propertyName is null
                    ? $"schema '{schema.Name}'"
                    : $"property '{propertyName}' in schema '{schema.Name}'";
                yield return CreateViolation(schema, $"Enum value '{str}' in {location} should be UPPER_SNAKE_CASE.");
            }
        }
    }
}
