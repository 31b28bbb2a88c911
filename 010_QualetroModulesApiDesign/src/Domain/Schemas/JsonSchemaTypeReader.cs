using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Domain.Schemas;

/// <summary>
/// Reads a JSON Schema <c>type</c> declaration that may be either the single-string
/// form (<c>"type": "object"</c>) or the array form used for nullable schemas
/// (<c>"type": ["object", "null"]</c>).
/// </summary>
public static class JsonSchemaTypeReader
{
    /// <summary>
    /// The first non-null base type of the element: its string value, or the first
    /// array entry that is not <c>"null"</c>. An array holding only <c>"null"</c> entries
    /// yields <c>"null"</c>; returns <c>null</c> when there is no string type at all.
    /// </summary>
    public static string? ReadBaseType(JsonElement typeElement)
    {
        if (typeElement.ValueKind == JsonValueKind.String)
            return typeElement.GetString();

        if (typeElement.ValueKind != JsonValueKind.Array)
            return null;

        // Remembering "null" lets an array of only "null" entries return "null" instead of null,
        // which is kept for an array with no string entries.
        string? firstNull = null;
        foreach (var entry in typeElement.EnumerateArray())
        {
            // Non-string entries such as numbers or objects are ignored rather than rejected.
            if (entry.ValueKind != JsonValueKind.String)
                continue;

            var value = entry.GetString();
            if (value == null)
                continue;

            // The first non-null entry wins regardless of position; ["null", "object"] yields
            // "object".
            if (value != "null")
                return value;

            firstNull ??= value;
        }

        return firstNull;
    }

    /// <summary>
    /// Whether the declaration includes the named type — either <c>"string"</c> or
    /// an array containing it, such as <c>["string"]</c> or <c>["string", "null"]</c>.
    /// </summary>
    public static bool Declares(JsonElement typeElement, string typeName)
    {
        // ValueEquals compares ordinally, so "String" does not declare "string"; objects, numbers
        // and missing values never declare any type.
        return typeElement.ValueKind switch
        {
            JsonValueKind.String => typeElement.ValueEquals(typeName),
            JsonValueKind.Array => typeElement.EnumerateArray()
                .Any(t => t.ValueKind == JsonValueKind.String && t.ValueEquals(typeName)),
            _ => false
        };
    }
}
