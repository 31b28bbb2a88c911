/*
 * Warns when enum values do not fit the schema's declared type, checking the root and each direct
 * child of properties. ValidateSchema parses the JSON and hands each element to CheckTypedEnum.
 * That method reads the base type through JsonSchemaTypeReader, lets null through when the type
 * also declares null, and tests each value with IsValueMatchingType. Every mismatching value
 * yields its own violation.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Enum values must be consistent with the declared schema type.
/// </summary>
public class TypedEnumRule : SchemaRule
{
    public override string Id => "typed-enum";
    public override string Name => "Enum values must match declared type";

    public override string Description =>
        "Enum values must be consistent with the declared schema type (e.g., string enums should contain only strings).";

    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSchema(
        Entities.Schema schema, ValidationContext context)
    {
        // Blank or unparsable schema text yields nothing rather than a violation.
        if (string.IsNullOrWhiteSpace(schema.JsonSchema))
            yield break;

        JsonElement root;
        try
        {
            root = JsonDocument.Parse(schema.JsonSchema).RootElement;
        }
        catch
        {
            yield break;
        }

        foreach (var v in CheckTypedEnum(root, schema))
            yield return v;

        if (root.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                foreach (var v in CheckTypedEnum(prop.Value, schema, prop.Name))
                    yield return v;
            }
        }
    }

    private IEnumerable<Violation> CheckTypedEnum(
        JsonElement element, Entities.Schema schema, string? propertyName = null)
    {
        // Like the duplicate-enum rule, a non-object property value is skipped here.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("enum", out var enumEl))
        {
            if (enumEl.ValueKind != JsonValueKind.Array) yield break;
            // Without a type keyword there is nothing to compare against, so the enum is skipped.
            if (!element.TryGetProperty("type", out var typeElement)) yield break;

            var declaredType = JsonSchemaTypeReader.ReadBaseType(typeElement);
            // An empty or null base type from the reader also skips the enum.
            if (string.IsNullOrEmpty(declaredType))
                yield break;

            // A null value passes only when the type keyword also declares null; otherwise a null
            // in a string enum is reported.
            var allowsNull = JsonSchemaTypeReader.Declares(typeElement, "null");

            foreach (var item in enumEl.EnumerateArray())
            {
                if (allowsNull && item.ValueKind == JsonValueKind.Null)
                    continue;

                if (!IsValueMatchingType(item, declaredType))
                {
                    var location = propertyName != null
                        ? $"property '{propertyName}' in schema '{schema.Name}'"
                        : $"schema '{schema.Name}'";

                    // The item is written with JsonElement.ToString, so a string value appears
                    // without quotes and a number appears as its raw text.
                    yield return CreateViolation(schema,
                        $"Enum value '{item}' in {location} does not match declared type '{declaredType}'.");
                }
            }
        }
    }

    private static bool IsValueMatchingType(JsonElement value, string declaredType)
    {
        // Integer needs a number that fits Int64: 3 passes, while 3.5 and values beyond the Int64
        // range fail. Types the switch does not list, such as object or array, accept any value.
        return declaredType switch
        {
            "string" => value.ValueKind == JsonValueKind.String,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            "number" => value.ValueKind == JsonValueKind.Number,
            "boolean" => value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False,
            _ => true
        };
    }
}
