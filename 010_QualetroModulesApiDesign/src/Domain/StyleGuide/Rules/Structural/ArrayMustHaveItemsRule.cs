/*
 * Parses a schema's JSON text and reports, as errors, each object that declares type array but has
 * no items key, looking at the root and then at each direct child of its properties object.
 * ValidateSchema parses once and hands each candidate element to CheckArrayHasItems, which names
 * the property in the message when one is given. IsArrayType accepts either a string type or a
 * type array. Deeper nesting is not visited.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Schema having type 'array' must define items.
/// </summary>
public class ArrayMustHaveItemsRule : SchemaRule
{
    public override string Id => "array-must-have-items";
    public override string Name => "Array schemas must define items";
    public override string Description =>
        "Schemas with type 'array' must define an 'items' field specifying the element type.";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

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

        // The root check runs first, so a root violation appears before any property violations.
        foreach (var v in CheckArrayHasItems(root, schema))
            yield return v;

        if (root.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                foreach (var v in CheckArrayHasItems(prop.Value, schema, prop.Name))
                    yield return v;
            }
        }
    }

    private IEnumerable<Violation> CheckArrayHasItems(
        JsonElement element, Entities.Schema schema, string? propertyName = null)
    {
        if (element.ValueKind != JsonValueKind.Object)
            yield break;

        if (!element.TryGetProperty("type", out var typeEl))
            yield break;

        bool isArray = IsArrayType(typeEl);
        if (!isArray)
            yield break;

        // Only the presence of items is checked, so items with any value, even null or an empty
        // object, satisfies the rule.
        if (!element.TryGetProperty("items", out _))
        {
            // Example: property tags in schema Pet gives "Property 'tags' in schema 'Pet' has type
            // 'array' but does not define 'items'."
            var location = propertyName != null
                ? $"Property '{propertyName}' in schema '{schema.Name}'"
                : $"Schema '{schema.Name}'";

            yield return CreateViolation(schema,
                $"{location} has type 'array' but does not define 'items'.");
        }
    }

    private static bool IsArrayType(JsonElement type)
    {
        // Example: "array" and ["array","null"] count as arrays; ["string"], a number or an object
        // do not.
        return type.ValueKind switch
        {
            JsonValueKind.Array => type.EnumerateArray()
                .Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == "array"),
            JsonValueKind.String => type.GetString() == "array",
            _ => false
        };
    }
}
