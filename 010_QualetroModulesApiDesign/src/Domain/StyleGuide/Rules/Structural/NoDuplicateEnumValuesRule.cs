/*
 * Reports each repeated value inside an enum array, checking the schema root and each direct child
 * of its properties object. ValidateSchema parses the JSON once and passes each element to
 * CheckDuplicateEnums, which compares values by their text form. Every repeat beyond the first
 * occurrence yields its own error violation. Blank or unparsable schema text, and enums that are
 * not arrays, yield nothing.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Enum values must not contain duplicates.
/// </summary>
public class NoDuplicateEnumValuesRule : SchemaRule
{
    public override string Id => "no-duplicate-enum-values";
    public override string Name => "Enum values must not contain duplicates";
    public override string Description => "Enum arrays must not contain duplicate values.";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateSchema(
        Entities.Schema schema, ValidationContext context)
    {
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

        foreach (var v in CheckDuplicateEnums(root, schema))
            yield return v;

        // The root kind is checked first because TryGetProperty throws on a non-object element.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                foreach (var v in CheckDuplicateEnums(prop.Value, schema, prop.Name))
                    yield return v;
            }
        }
    }

    private IEnumerable<Violation> CheckDuplicateEnums(
        JsonElement element, Entities.Schema schema, string? propertyName = null)
    {
        // A non-object element makes TryGetProperty throw, so a property whose value is not an
        // object is skipped.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("enum", out var enumEl))
        {
            if (enumEl.ValueKind != JsonValueKind.Array) yield break;

            // The set is per enum, so equal values in different properties are not duplicates of
            // each other.
            var seen = new HashSet<string>();
            foreach (var item in enumEl.EnumerateArray())
            {
                // The key is the element's ToString, so strings compare by value and the string
                // "1" collides with the number 1, while numbers compare by raw text, so 1 and 1.0
                // differ.
                var key = item.ToString();
                // Example: ["a","b","a","a"] yields two violations, both for 'a'.
                if (!seen.Add(key))
                {
                    var location = propertyName != null
                        ? $"property '{propertyName}' in schema '{schema.Name}'"
                        : $"schema '{schema.Name}'";

                    yield return CreateViolation(schema,
                        $"Duplicate enum value '{key}' in {location}.");
                }
            }
        }
    }
}
