using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Shared.Json;

/// <summary>
/// Embeds the named schema components a response schema references into the response
/// schema itself, so a forwarded tool call's output schema loads on its own.
/// </summary>
/// <remarks>
/// A tool whose response type is a <c>ListResponse&lt;DTO&gt;</c> or an endpoint-local
/// nested type advertises a schema that <c>$ref</c>s a named component, but only the
/// response schema itself is exposed downstream — the components it references are not.
/// A client that resolves each schema on its own rejects the tool when one of its
/// referenced schemas isn't there, so the fix is to make each affected response schema
/// self-contained: it carries, under its own <c>definitions</c>, exactly the components
/// reachable from it through <c>$ref</c>.
/// </remarks>
public static class JsonSchemaComponentBundler
{
    /// <summary>
    /// References are rewritten from this prefix to the definitions prefix before the schema is
    /// parsed. Only references that start with this prefix are treated as references to components.
    /// </summary>
    private const string LocalRefPrefix = "#/components/schemas/";
    private const string InlineRefPrefix = "#/definitions/";

    /// <summary>
    /// Returns <paramref name="schemaJson"/> with the components its <c>$ref</c>s point
    /// at, transitively, available under its own <c>definitions</c>.
    /// </summary>
    public static string BundleWithComponents(string schemaJson, string componentSchemasJson)
    {
        // Nothing to bundle: no components were registered at all, or this schema
        // doesn't reference one. Return it untouched rather than re-serializing it.
        if (string.IsNullOrEmpty(componentSchemasJson) ||
            !schemaJson.Contains(LocalRefPrefix, StringComparison.Ordinal))
        {
            // Returning the original string avoids re-serializing it, which would reorder nothing
            // but could still change whitespace.
            return schemaJson;
        }

        try
        {
            // Normalize the "#/components/schemas/" prefix to "#/definitions/" before
            // parsing, as raw text, for both the schema and the component pool, so the
            // pool's cross-references and the schema's own references agree before any
            // reachability walking happens.
            string normalizedSchemaJson = schemaJson.Replace(
                LocalRefPrefix, InlineRefPrefix, StringComparison.Ordinal);

            // The pool is normalized as well, so references between components resolve during the
            // walk in CollectReachable.
            string normalizedPoolJson = componentSchemasJson.Replace(
                LocalRefPrefix, InlineRefPrefix, StringComparison.Ordinal);

            if (JsonNode.Parse(normalizedSchemaJson) is not JsonObject schema ||
                JsonNode.Parse(normalizedPoolJson) is not JsonObject pool ||
                pool["schemas"] is not JsonObject poolSchemas)
            {
                // If the schema, the pool, or the pool's "schemas" object is not a JSON object,
                // the input is returned unchanged instead of the normalized text.
                return schemaJson;
            }

            // A schema that is a bare $ref is wrapped in allOf, so the definitions added
            // below sit next to the reference instead of beside a $ref keyword.
            JsonObject root = schema.ContainsKey("$ref")
                ? new JsonObject { ["allOf"] = new JsonArray(schema) }
                : schema;

            // The walk starts from the wrapped root, so a reference that was wrapped into allOf is
            // still found.
            HashSet<string> reachable = CollectReachable(root, poolSchemas);

            JsonObject? definitions = root["definitions"] as JsonObject;

            foreach (string name in reachable)
            {
                // Skip a name the schema already defines inline — keeping the
                // schema's own definition wins over the pool's copy.
                if (definitions?.ContainsKey(name) == true)
                {
                    continue;
                }

                // If the schema references a component that isn't in the pool,
                // there's nothing real to embed — skip it rather than inventing a
                // definition that doesn't exist.
                if (poolSchemas[name] is not JsonNode definition)
                {
                    continue;
                }

                // The definitions object is created lazily, so a schema whose references all
                // resolve to nothing gains no empty definitions key.
                if (definitions is null)
                {
                    definitions = new JsonObject();
                    root["definitions"] = definitions;
                }

                // A node can have only one parent: detach it from the pool before embedding.
                poolSchemas.Remove(name);
                // Detaching a node from the pool mutates only the locally parsed pool. The
                // caller's componentSchemasJson string is untouched.
                definitions[name] = definition;
            }

            // Output uses the normalized "#/definitions/" references throughout, never the
            // components prefix.
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            // Malformed either way — leave the schema exactly as it was rather than
            // partially rewritten.
            return schemaJson;
        }
    }

    /// <summary>
    /// Breadth-first walk from <paramref name="root"/>'s <c>$ref</c>s into
    /// <paramref name="componentSchemas"/>, following references within those
    /// components too, until nothing new is reachable.
    /// </summary>
    private static HashSet<string> CollectReachable(JsonObject root, JsonObject componentSchemas)
    {
        // The names in the reachable set double as the visited set, so cyclic references between
        // components terminate. The walk visits each name once.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();

        // Walk the WHOLE root, not just its `properties`: a nested enum or
        // shared sub-shape legitimately lives under a schema keyword like
        // `items` or `anyOf`.
        CollectRefs(root, InlineRefPrefix, name => Enqueue(name, reachable, queue));

        while (queue.Count > 0)
        {
            // Names missing from the pool are still recorded as reachable but have nothing to walk
            // into. The embed loop skips them later.
            if (componentSchemas[queue.Dequeue()] is JsonNode componentJson)
            {
                CollectRefs(componentJson, InlineRefPrefix, name => Enqueue(name, reachable, queue));
            }
        }

        return reachable;
    }

    private static void Enqueue(string name, HashSet<string> reachable, Queue<string> queue)
    {
        if (reachable.Add(name))
        {
            queue.Enqueue(name);
        }
    }

    /// <summary>Recursively finds every <c>{"$ref": "#/definitions/Name"}</c> under <paramref name="node"/>.</summary>
    private static void CollectRefs(JsonNode? node, string refPrefix, Action<string> onRef)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, value) in obj)
                {
                    // Only a string $ref carrying the given prefix counts. Other $ref values fall
                    // through and are recursed into like any other value.
                    if (key == "$ref" && value is JsonValue refValue &&
                        refValue.TryGetValue<string>(out var raw) &&
                        raw.StartsWith(refPrefix, StringComparison.Ordinal))
                    {
                        var name = raw[refPrefix.Length..];
                        // A bare prefix with no name after it is ignored instead of producing an
                        // empty component name.
                        if (name.Length > 0)
                        {
                            onRef(name);
                        }
                        continue;
                    }

                    CollectRefs(value, refPrefix, onRef);
                }
                break;
            case JsonArray array:
                foreach (var item in array)
                {
                    CollectRefs(item, refPrefix, onRef);
                }
                break;
        }
    }
}
