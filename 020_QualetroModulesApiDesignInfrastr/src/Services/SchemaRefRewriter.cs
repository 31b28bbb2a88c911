using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Rewrites local JSON Schema <c>$ref</c> values that point at
/// <c>#/components/schemas/&lt;name&gt;</c> when schemas are renamed during a save/merge,
/// so internal references keep resolving after renames.
/// </summary>
internal static class SchemaRefRewriter
{
    private const string LocalPrefix = "#/components/schemas/";

    /// <summary>
    /// Returns <paramref name="json"/> with every local <c>$ref</c> whose target is in
    /// <paramref name="renameMap"/> rewritten to the new name. Returns the input unchanged
    /// when the map is empty or the JSON cannot be parsed.
    /// </summary>
    public static string? RewriteRefs(string? json, IReadOnlyDictionary<string, string> renameMap)
    {
        // An empty map or a null json returns the input untouched without parsing it, even if it
        // is not valid JSON.
        if (renameMap.Count == 0 || json is null)
            return json;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return json;
        }

        if (root is null)
            return json;

        RewriteRefs(root, renameMap);
        return root.ToJsonString();
    }

    public static void RewriteRefs(JsonNode node, IReadOnlyDictionary<string, string> renameMap)
    {
        if (node is JsonObject obj)
        {
            // Only string $ref values under the local components/schemas prefix are considered.
            // External or other local refs are left alone.
            if (obj.TryGetPropertyValue("$ref", out var refNode) &&
                refNode is JsonValue refValue &&
                refValue.TryGetValue<string>(out var refString) &&
                refString.StartsWith(LocalPrefix, StringComparison.Ordinal))
            {
                var target = refString[LocalPrefix.Length..];
                if (renameMap.TryGetValue(target, out var newName))
                {
                    // The rewrite is a single lookup, so chained renames (A→B, B→C) turn A into B,
                    // not C.
                    obj["$ref"] = LocalPrefix + newName;
                }
            }

            // The property list is snapshotted because the $ref entry may have been replaced just
            // above.
            foreach (var kvp in obj.ToList())
            {
                if (kvp.Value is not null)
                    RewriteRefs(kvp.Value, renameMap);
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr)
            {
                if (item is not null)
                    RewriteRefs(item, renameMap);
            }
        }
    }

    /// <summary>
    /// Rewrites refs across a whole document AND the final <c>components/schemas</c>
    /// dictionary keys, so that after a rename the schemas are keyed by the new names.
    /// Returns the input unchanged when the map is empty or the document cannot be parsed.
    /// </summary>
    public static string? RewriteDocumentSchemas(string? documentJson, IReadOnlyDictionary<string, string> renameMap)
    {
        if (renameMap.Count == 0 || documentJson is null)
            return documentJson;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(documentJson);
        }
        catch (JsonException)
        {
            return documentJson;
        }

        if (root is null)
            return documentJson;

        // Refs are rewritten before the keys are renamed, so both use the same map.
        RewriteRefs(root, renameMap);

        if (root is JsonObject rootObj &&
            rootObj.TryGetPropertyValue("components", out var componentsNode) &&
            componentsNode is JsonObject componentsObj &&
            componentsObj.TryGetPropertyValue("schemas", out var schemasNode) &&
            schemasNode is JsonObject schemasObj)
        {
            // Snapshot first, then remove (detaching children) and re-add under the new keys.
            var entries = schemasObj.ToList();
            // Every entry is removed first so its node is detached and can be re-added under a new
            // parent key.
            foreach (var e in entries)
                schemasObj.Remove(e.Key);

            foreach (var e in entries)
            {
                var newKey = renameMap.TryGetValue(e.Key, out var mapped) ? mapped : e.Key;
                // If two entries map to the same key, the later one overwrites the earlier.
                // Unmapped keys keep their name, and the original order is kept.
                schemasObj[newKey] = e.Value;
            }
        }

        return root.ToJsonString();
    }
}
