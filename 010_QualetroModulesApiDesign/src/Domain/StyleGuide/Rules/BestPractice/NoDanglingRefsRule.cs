/*
 * Reports $ref targets inside schema JSON that match no schema defined in the same specification.
 * Validate first builds a case-insensitive set of every key SchemaRefKeys.For yields for each
 * schema's name and ref path. It then walks each schema's JSON through CollectRefTargets and
 * CollectFromElement to gather referenced names. It yields one Warning per unknown target.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class NoDanglingRefsRule : IStyleGuideRule
{
    public string Id => "no-dangling-refs";
    public string Name => "Schema references must resolve";
    public string Description =>
        "Every $ref in a schema must point to a schema that exists in this specification.";
    public RuleCategory Category => RuleCategory.BestPractice;
    public RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public RuleTarget Target => RuleTarget.Schema;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        // With no schemas there is nothing to resolve against and nothing to scan.
        if (context.Schemas.Count == 0)
            yield break;

        var knownKeys = context.Schemas
            .SelectMany(s => SchemaRefKeys.For(s.Name, s.RefPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var schema in context.Schemas)
        {
            // This set is per schema: a target referenced many times in one schema is reported
            // once for it, but again for every other schema that uses it.
            var targets = new HashSet<string>(StringComparer.Ordinal);
            CollectRefTargets(schema.JsonSchema, targets);

            // Sorting ordinally keeps the order of violations stable between runs.
            foreach (var target in targets.Where(t => !knownKeys.Contains(t)).OrderBy(t => t, StringComparer.Ordinal))
            {
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    $"Schema '{schema.Name}' references '#/components/schemas/{target}', " +
                    "which does not exist in this specification.",
                    schema.Name,
                    schema.PublicId);
            }
        }
    }

    private static void CollectRefTargets(string jsonSchema, HashSet<string> targets)
    {
        // Blank or unparseable JSON contributes no targets, so such a schema yields no violations
        // here.
        if (string.IsNullOrWhiteSpace(jsonSchema))
            return;

        try
        {
            var root = System.Text.Json.JsonDocument.Parse(jsonSchema).RootElement;
            CollectFromElement(root, targets);
        }
        catch
        {
        }
    }

    private static void CollectFromElement(System.Text.Json.JsonElement element, HashSet<string> targets)
    {
        // Only objects are searched. Arrays are entered from their parent property, and an array
        // nested directly inside another array is not descended into.
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        if (element.TryGetProperty("$ref", out var refNode) && refNode.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // A null result from SuffixOf is dropped, so a $ref that SuffixOf does not map to a
            // name is never reported.
            var target = SchemaRefKeys.SuffixOf(refNode.GetString());
            if (target is not null)
                targets.Add(target);
        }

        foreach (var prop in element.EnumerateObject())
        {
            if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                CollectFromElement(prop.Value, targets);
            }
            else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in prop.Value.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                        CollectFromElement(item, targets);
                }
            }
        }
    }
}
