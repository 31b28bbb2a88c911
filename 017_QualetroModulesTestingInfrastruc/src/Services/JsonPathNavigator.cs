/*
 * Resolves a simple dot-separated path against a parsed JSON tree, then renders the element it
 * finds as text for comparison. Navigate consumes one segment at a time and returns null at the
 * first segment that does not match; ToStringValue converts what it returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Parses simple dot-notation JSONPath expressions (preceded by `$`)
/// and navigates to the referenced value (case-sensitive).
/// e.g. "$.traceparent" or "$.context.aa"
/// </summary>
internal static class JsonPathNavigator
{
    public static JsonElement? Navigate(JsonElement root, string path)
    {
        // TrimStart strips any leading run of '$' and '.', so "$.a.b" becomes "a.b", while "$" or
        // "" returns the root itself.
        var p = path.TrimStart('$', '.');
        if (string.IsNullOrEmpty(p)) return root;

        var segments = p.Split('.');
        var current = root;

        foreach (var seg in segments)
        {
            // Empty segments, as from "a..b", are skipped instead of failing the lookup.
            if (string.IsNullOrEmpty(seg)) continue;

            // Handle array index notation e.g. [0]
            var arrayMatch = Regex.Match(seg, @"^(\w+)\[(\d+)\]$");
            if (arrayMatch.Success)
            {
                var key = arrayMatch.Groups[1].Value;
                var index = int.Parse(arrayMatch.Groups[2].Value);
                // For "items[2]", the property must exist on an object, hold an array, and have
                // more than two elements; otherwise the path resolves to null.
                if (current.ValueKind == JsonValueKind.Object &&
                    current.TryGetProperty(key, out var arr) &&
                    arr.ValueKind == JsonValueKind.Array &&
                    index < arr.GetArrayLength())
                {
                    current = arr[index];
                    continue;
                }
                return null;
            }

            // A bare "[1]" segment indexes the current element directly, so "$.[1]" reads the
            // second item of a root array.
            if (Regex.IsMatch(seg, @"^\[(\d+)\]$"))
            {
                var index = int.Parse(Regex.Match(seg, @"^\[(\d+)\]$").Groups[1].Value);
                if (current.ValueKind == JsonValueKind.Array && index < current.GetArrayLength())
                {
                    current = current[index];
                    continue;
                }
                return null;
            }

            // Simple property match (case-sensitive)
            if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(seg, out var prop))
            {
                current = prop;
                continue;
            }
            return null;
        }

        return current;
    }

    /// <summary>
    /// Converts a JsonElement to a normalized string value for comparison.
    /// </summary>
    public static string? ToStringValue(JsonElement element)
    {
        // Numbers keep their raw text, so 1.50 stays "1.50". JSON null maps to C# null, and
        // objects and arrays yield their raw JSON.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => null,
            JsonValueKind.Object => element.GetRawText(),
            JsonValueKind.Array => element.GetRawText(),
            _ => element.GetRawText()
        };
    }
}
