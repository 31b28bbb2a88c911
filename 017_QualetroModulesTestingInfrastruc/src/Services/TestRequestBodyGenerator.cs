/*
 * Builds an indented sample JSON request body from a JSON schema string, but only for POST, PUT
 * and PATCH. Generate screens the method and input, parses the schema, and passes the root object
 * to GenerateExample. GenerateExample recurses through arrays and objects, carrying a depth
 * counter, and hands scalar types to small helpers. The result is null when the method takes no
 * body or the schema is blank, malformed or not a JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class TestRequestBodyGenerator : ITestRequestBodyGenerator
{
    /// <summary>
    /// Matching ignores case, so "post" or "Patch" also get a body.
    /// </summary>
    private static readonly HashSet<string> MethodsWithBody = new(StringComparer.OrdinalIgnoreCase)
    {
        "POST",
        "PUT",
        "PATCH"
    };

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The root is depth 0, and each array item or object property adds one level. A property
    /// nested four levels deep is reached at depth 4 and becomes null.
    /// </summary>
    private const int MaxDepth = 3;

    public string? Generate(string? requestBodySchemaJson, string method)
    {
        if (string.IsNullOrWhiteSpace(method) || !MethodsWithBody.Contains(method))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(requestBodySchemaJson))
        {
            return null;
        }

        JsonNode? parsed;
        try
        {
            // Only parse errors are caught; for example, "{" yields null rather than an exception.
            parsed = JsonNode.Parse(requestBodySchemaJson);
        }
        catch (JsonException)
        {
            return null;
        }

        // A root array or scalar schema is rejected even though it parses.
        if (parsed is not JsonObject schema)
        {
            return null;
        }

        var example = GenerateExample(schema, depth: 0);
        return JsonSerializer.Serialize(example, SerializerOptions);
    }

    private static JsonNode? GenerateExample(JsonObject schema, int depth)
    {
        if (depth > MaxDepth)
        {
            return null;
        }

        // The order of precedence is "example", then the first "enum" entry, then "default", then
        // "type". Each found node is cloned because a JsonNode can belong to only one parent, and
        // the schema still owns the original.
        if (schema.TryGetPropertyValue("example", out var example))
        {
            // An explicit "example": null returns null here and does not fall through to "enum" or
            // "type".
            return example?.DeepClone();
        }

        if (schema.TryGetPropertyValue("enum", out var enumNode) &&
            enumNode is JsonArray enumArray &&
            enumArray.Count > 0)
        {
            return enumArray[0]?.DeepClone();
        }

        if (schema.TryGetPropertyValue("default", out var defaultNode))
        {
            return defaultNode?.DeepClone();
        }

        // A "type" that is not a single string, for example an array of types, yields no sample.
        var type = schema.TryGetPropertyValue("type", out var typeNode) &&
                   typeNode is JsonValue typeValue &&
                   typeValue.TryGetValue<string>(out var typeName)
            ? typeName
            : null;

        return type switch
        {
            "string" => GenerateStringExample(schema),
            "integer" => GetMinimumOrZero(schema),
            "number" => GetMinimumOrZero(schema),
            "boolean" => JsonValue.Create(true),
            "array" => GenerateArrayExample(schema, depth),
            "object" => GenerateObjectExample(schema, depth),
            _ => null
        };
    }

    /// <summary>
    /// Any numeric "minimum" is read as a double, so "minimum": 5 produces 5. A missing or
    /// non-numeric minimum produces 0.
    /// </summary>
    private static JsonNode GetMinimumOrZero(JsonObject schema)
    {
        if (schema.TryGetPropertyValue("minimum", out var minimumNode) &&
            minimumNode is JsonValue minimumValue &&
            minimumValue.TryGetValue<double>(out var minimum))
        {
            return JsonValue.Create(minimum);
        }

        return JsonValue.Create(0);
    }

    private static JsonNode GenerateStringExample(JsonObject schema)
    {
        // A missing format, or one not listed below, produces an empty string.
        var format = schema.TryGetPropertyValue("format", out var formatNode)
            ? formatNode?.GetValue<string?>()
            : null;

        var sample = format switch
        {
            "email" => "user@example.com",
            "date-time" => "2024-01-01T00:00:00Z",
            "date" => "2024-01-01",
            "time" => "00:00:00",
            "uuid" => "00000000-0000-0000-0000-000000000000",
            "uri" or "url" => "https://example.com",
            "ipv4" => "127.0.0.1",
            "ipv6" => "::1",
            _ => string.Empty
        };

        return JsonValue.Create(sample)!;
    }

    private static JsonNode GenerateArrayExample(JsonObject schema, int depth)
    {
        if (schema.TryGetPropertyValue("items", out var itemsNode) &&
            itemsNode is JsonObject itemsSchema)
        {
            var itemExample = GenerateExample(itemsSchema, depth + 1);
            // The array gets at most one item. If the item schema yields null, the array stays
            // empty rather than holding [null].
            return itemExample is null ? new JsonArray() : new JsonArray(itemExample);
        }

        return new JsonArray();
    }

    private static JsonNode GenerateObjectExample(JsonObject schema, int depth)
    {
        if (!schema.TryGetPropertyValue("properties", out var propertiesNode) ||
            propertiesNode is not JsonObject properties)
        {
            return new JsonObject();
        }

        // Null entries in "required" are dropped before names are matched.
        var required = schema.TryGetPropertyValue("required", out var requiredNode) &&
                       requiredNode is JsonArray requiredList
            ? requiredList
                .Select(r => r?.GetValue<string?>())
                .Where(r => r != null)
                .ToHashSet()
            : new HashSet<string>();

        var result = new JsonObject();

        foreach (var (key, value) in properties)
        {
            if (value is not JsonObject propertySchema)
            {
                continue;
            }

            // The first pass keeps only properties that are required or carry their own example. A
            // nested null result is stored as JSON null.
            if (required.Contains(key!) || propertySchema.ContainsKey("example"))
            {
                result[key!] = GenerateExample(propertySchema, depth + 1);
            }
        }

        // If no property qualified, every property whose schema is an object is filled in instead.
        // This keeps an object with no "required" list from coming out empty.
        if (result.Count == 0)
        {
            foreach (var (key, value) in properties)
            {
                if (value is not JsonObject propertySchema)
                {
                    continue;
                }

                result[key!] = GenerateExample(propertySchema, depth + 1);
            }
        }

        return result;
    }
}
