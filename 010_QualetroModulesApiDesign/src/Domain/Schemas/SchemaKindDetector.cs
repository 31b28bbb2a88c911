using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.Schemas;

// Schema-kind detection: recovers one of the four structural kinds (primitive / object / array /
// composition) from a persisted jsonSchema.
public static class SchemaKindDetector
{
    /// <summary>
    /// Detects the schema kind from a persisted jsonSchema string.
    /// </summary>
    /// <param name="jsonSchema">The schema's jsonSchema blob; null/empty counts as Object.</param>
    public static SchemaKind DetectSchemaKind(string? jsonSchema)
    {
        if (string.IsNullOrWhiteSpace(jsonSchema))
        {
            // No body to inspect — fall back to Object.
            return SchemaKind.Object;
        }

        try
        {
            // JsonDocument.Parse throws on invalid JSON; the catch below maps that to Object.
            using var doc = JsonDocument.Parse(jsonSchema);
            var root = doc.RootElement;
            // A root array, scalar or boolean schema has no keywords to read and counts as Object.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return SchemaKind.Object;
            }

            // Composition first: a top-level combiner / discriminator means a composed type regardless of
            // any sibling keys.
            if (root.TryGetProperty("allOf", out _)
                || root.TryGetProperty("oneOf", out _)
                || root.TryGetProperty("anyOf", out _)
                || root.TryGetProperty("discriminator", out _))
            {
                return SchemaKind.Composition;
            }

            var type = TryReadTypeString(root);
            // An "items" keyword alone marks an array even without a "type".
            if (type == "array" || root.TryGetProperty("items", out _))
            {
                return SchemaKind.Array;
            }

            if (type is "string" or "integer" or "number" or "boolean")
            {
                return SchemaKind.Primitive;
            }

            // A bare constraint set: an "enum" with no object members is a primitive (string enum).
            var hasEnum = root.TryGetProperty("enum", out _);
            var hasProperties = root.TryGetProperty("properties", out _);
            // An enum beside "properties" is left to the Object fallback, because object members
            // take priority.
            if (hasEnum && !hasProperties)
            {
                return SchemaKind.Primitive;
            }

            return SchemaKind.Object;
        }
        catch
        {
            // A non-JSON / unparseable body → Object so callers still get a stable classification.
            return SchemaKind.Object;
        }
    }

    private static string? TryReadTypeString(JsonElement root)
    {
        if (!root.TryGetProperty("type", out var typeEl))
        {
            return null;
        }

        // A missing "type" yields null, and then only "items" or "enum" can select a non-Object
        // kind.
        return JsonSchemaTypeReader.ReadBaseType(typeEl);
    }
}
