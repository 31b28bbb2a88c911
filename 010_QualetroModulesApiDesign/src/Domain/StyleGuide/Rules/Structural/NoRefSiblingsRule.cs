/*
 * Warns when a schema object holds a $ref together with any other key, either at the root or on a
 * direct child of properties. ValidateSchema parses the JSON and passes each element to
 * CheckRefSiblings, which counts the keys other than $ref. One violation per offending object
 * names the property when there is one. Blank or unparsable schema text yields nothing.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// A schema using $ref must not have sibling properties (OAS 3.0 limitation).
/// </summary>
public class NoRefSiblingsRule : SchemaRule
{
    public override string Id => "no-ref-siblings";
    public override string Name => "No properties alongside $ref";

    public override string Description =>
        "In OpenAPI 3.0, other properties alongside $ref are ignored. Use allOf to combine schemas instead.";

    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    /// <summary>
    /// Declares the rule relevant to v3.0 alone, matching the message that OAS 3.0 ignores $ref
    /// siblings.
    /// </summary>
    public override IReadOnlyList<string> ApplicableVersions => ["v3.0"];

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

        foreach (var v in CheckRefSiblings(root, schema))
            yield return v;

        if (root.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                foreach (var v in CheckRefSiblings(prop.Value, schema, prop.Name))
                    yield return v;
            }
        }
    }

    private IEnumerable<Violation> CheckRefSiblings(
        JsonElement element, Entities.Schema schema, string? propertyName = null)
    {
        if (element.ValueKind != JsonValueKind.Object)
            yield break;

        // Objects without $ref are out of scope, whatever else they hold.
        if (!element.TryGetProperty("$ref", out _))
            yield break;

        // Any sibling counts, including annotations; e.g. {"$ref":"#/x","description":"d"} gives a
        // count of 1 and one violation.
        var siblingCount = element.EnumerateObject()
            .Count(p => p.Name != "$ref");

        if (siblingCount > 0)
        {
            var location = propertyName != null
                ? $"Property '{propertyName}' in schema '{schema.Name}'"
                : $"Schema '{schema.Name}'";

            yield return CreateViolation(schema,
                $"{location} has properties alongside $ref. In OAS 3.0, sibling properties are ignored. Use allOf instead.");
        }
    }
}
