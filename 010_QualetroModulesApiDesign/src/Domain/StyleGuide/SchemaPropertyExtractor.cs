/*
 * Returns the names of a JSON Schema's top-level "properties" members. Blank text, invalid JSON,
 * or a missing or non-object "properties" member all yield an empty list.
 */
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public static class SchemaPropertyExtractor
{
    public static IReadOnlyList<string> GetTopLevelPropertyNames(string jsonSchema)
    {
        if (string.IsNullOrWhiteSpace(jsonSchema))
            return [];

        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            // Only the first level is read: nested schemas are not visited, and names come back in
            // document order.
            if (doc.RootElement.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
                return props.EnumerateObject().Select(p => p.Name).ToList();
        }
        catch (JsonException)
        {
            // Invalid JSON → return empty
        }

        return [];
    }
}
