using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

/// <summary>
/// Flags component schemas that no endpoint parameter, response, request body or other component
/// schema points to, by resolved SchemaId or by a "$ref" string.
/// </summary>
public class NoUnusedComponentsRule : IStyleGuideRule
{
    public string Id => "no-unused-components";
    public string Name => "No unused schema components";
    public string Description => "Schemas defined in components should be referenced by at least one endpoint or other schema.";
    public RuleCategory Category => RuleCategory.BestPractice;
    public RuleSeverity DefaultSeverity => RuleSeverity.Info;
    public RuleTarget Target => RuleTarget.Schema;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        // With no component schemas there is nothing that could be unused, so the endpoint walk is
        // skipped.
        if (context.Schemas.Count == 0)
            yield break;

        var referencedIds = new HashSet<long>();

        foreach (var endpoint in context.Endpoints)
        {
            foreach (var param in endpoint.Parameters)
            {
                if (param.SchemaId.HasValue) referencedIds.Add(param.SchemaId.Value);
            }
            foreach (var response in endpoint.Responses)
            {
                if (response.SchemaId.HasValue) referencedIds.Add(response.SchemaId.Value);
            }
            // A missing request body makes the comparison false rather than throwing.
            if (endpoint.RequestBody?.SchemaId.HasValue == true)
                referencedIds.Add(endpoint.RequestBody.SchemaId.Value);
        }

        // Schema.Name is fully qualified for nested schemas (Container.A) while $refs
        // point at the bare $def key; index under both forms so either shape resolves.
        // Built once, shared by the inline-schema walk here and the cross-reference
        // walk below, so the composed $refs live there count too.
        var schemasByRefKey = context.Schemas
            .SelectMany(s => SchemaRefKeys.For(s.Name, s.RefPath).Select(key => (Key: key, Id: s.Id)))
            .ToLookup(x => x.Key, x => x.Id, StringComparer.OrdinalIgnoreCase);

        // $refs may live inline in an endpoint payload
        // ({ "$ref": "#/components/schemas/X" }) rather than in a resolved
        // SchemaId — honour that too so such references count as usage.
        foreach (var endpoint in context.Endpoints)
        {
            // Only responses and request bodies carry inline JSON here; parameters count through
            // SchemaId alone.
            foreach (var response in endpoint.Responses)
                CollectSchemaReferences(response.SchemaJson, schemasByRefKey, referencedIds);
            CollectSchemaReferences(endpoint.RequestBody?.SchemaJson, schemasByRefKey, referencedIds);
        }

        // A schema is referenced when another component schema contains a $ref to it
        // or composes it via allOf / oneOf / anyOf. Every schema's $refs count, so a chain
        // Parent -> Child -> GrandChild keeps GrandChild in use.
        foreach (var schema in context.Schemas)
            CollectSchemaReferences(schema.JsonSchema, schemasByRefKey, referencedIds);

        foreach (var schema in context.Schemas)
        {
            // A schema whose own JSON contains a $ref to itself is marked as referenced by the
            // cross-reference walk, so self-reference alone keeps it from being reported.
            if (!referencedIds.Contains(schema.Id))
            {
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    $"Schema '{schema.Name}' is not referenced by any endpoint or other schema.",
                    schema.Name,
                    schema.PublicId);
            }
        }
    }

    private static void CollectSchemaReferences(string? jsonSchema, ILookup<string, long> schemasByRefKey, HashSet<long> referencedIds)
    {
        if (string.IsNullOrWhiteSpace(jsonSchema)) return;
        try
        {
            CollectRefsFromElement(JsonDocument.Parse(jsonSchema).RootElement, schemasByRefKey, referencedIds);
        }
        catch
        {
            // Invalid JSON is skipped so one bad schema can't break other validation.
        }
    }

    /// <summary>
    /// Adds the id of every component schema referenced anywhere inside the element,
    /// covering the schema itself, property values, array items, and composition /
    /// discriminator branches.
    /// </summary>
    private static void CollectRefsFromElement(JsonElement element, ILookup<string, long> schemasByRefKey, HashSet<long> referencedIds)
    {
        // Strings, numbers and arrays hold no $ref themselves; arrays are entered through the
        // property loop below.
        if (element.ValueKind != JsonValueKind.Object) return;

        if (element.TryGetProperty("$ref", out var refElement) && refElement.ValueKind == JsonValueKind.String)
        {
            var suffix = SchemaRefKeys.SuffixOf(refElement.GetString());
            if (suffix != null)
            {
                // The lookup yields an empty sequence for an unknown key, so a $ref to a missing
                // schema adds nothing, and every schema sharing a key is marked.
                foreach (var id in schemasByRefKey[suffix])
                    referencedIds.Add(id);
            }
        }

        // Every property is walked, not just schema keywords, so an object under any key (such as
        // an example value) that holds a string "$ref" also counts as a reference.
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                CollectRefsFromElement(property.Value, schemasByRefKey, referencedIds);
            }
            else if (property.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in property.Value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                        CollectRefsFromElement(item, schemasByRefKey, referencedIds);
                }
            }
        }
    }
}
