using System.Text.Json;
using System.Text.Json.Nodes;
using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Generates example and dynamic values from JSON Schema definitions.
/// </summary>
public class SchemaExampleGenerator : ISchemaExampleGenerator
{
    private readonly IFakerService _faker;
    private readonly ISmartMockEngine? _smartMockEngine;
    private const int MaxDepth = 10;
    private const int ArrayItemCount = 2;

    /// <summary>
    /// Backward-compatible constructor — creates a SchemaExampleGenerator without Smart Mock support.
    /// </summary>
    public SchemaExampleGenerator(IFakerService faker)
        : this(faker, null) { }

    /// <summary>
    /// Creates a SchemaExampleGenerator with optional Smart Mock support.
    /// When smartMockEngine is provided, property names are matched against Smart Mock rules
    /// and the full matching pipeline is tried before falling back to a random word.
    /// </summary>
    public SchemaExampleGenerator(IFakerService faker, ISmartMockEngine? smartMockEngine)
    {
        _faker = faker;
        _smartMockEngine = smartMockEngine;
    }

    /// <summary>
    /// Generates a literal JSON example from a resolved schema definition.
    /// Used for the ExampleResponse field.
    /// </summary>
    public string? GenerateExample(string? schemaJson, long? schemaId, IReadOnlyDictionary<string, string> schemaLookup)
    {
        return GenerateInternal(schemaJson, schemaId, schemaLookup, templateMode: false);
    }

    /// <summary>
    /// Generates a dynamic template JSON from a resolved schema definition.
    /// Used for the DynamicTemplate field — contains {{faker.*}} placeholders that are
    /// resolved at runtime when GenerationMode is Dynamic.
    /// String properties use Smart Mock matching (if available), otherwise heuristics, to produce
    /// context-aware tokens like {{faker.email}} instead of generic {{faker.word}}.
    /// </summary>
    public string? GenerateDynamicTemplate(string? schemaJson, long? schemaId,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        return GenerateInternal(schemaJson, schemaId, schemaLookup, templateMode: true, additionalRules);
    }

    private string? GenerateInternal(string? schemaJson, long? schemaId,
        IReadOnlyDictionary<string, string> schemaLookup, bool templateMode,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        string? rawJson = null;

        // If the populated schema json itself is a root array (e.g. a domain schema
        // ["electronics","apparel"]), keep it. Only fall through to the id lookup when
        // it isn't one — otherwise list schemas with populated json would be replaced
        // by the matching *item* schema from the lookup.
        if (!string.IsNullOrWhiteSpace(schemaJson) && RootTypeIsArray(schemaJson))
        {
            rawJson = schemaJson;
        }
        else if (schemaId.HasValue && schemaLookup.TryGetValue($"__id__{schemaId.Value}", out var rawFromLookup))
        {
            rawJson = rawFromLookup;
        }
        else if (!string.IsNullOrWhiteSpace(schemaJson))
        {
            // Fall back to populated schema JSON as root
            rawJson = schemaJson;
        }

        if (string.IsNullOrWhiteSpace(rawJson))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var node = GenerateValue(doc.RootElement, null, schemaLookup, new HashSet<string>(), 0, templateMode, additionalRules);
            if (node == null)
                return null;

            // Output is always compact, whatever the formatting of the source schema.
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }
        catch
        {
            // Any failure from malformed JSON or from generation gives an empty object, so callers
            // get a value instead of an exception.
            return "{}";
        }
    }

    /// <summary>
    /// True when the JSON's root declares "type": "array". Unparseable JSON returns
    /// false so the caller falls through to the normal lookup path.
    /// </summary>
    private static bool RootTypeIsArray(string schemaJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(schemaJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var t)
                && t.ValueKind == JsonValueKind.String
                && t.GetString() == "array";
        }
        catch { return false; }
    }

    /// <summary>
    /// Generates a value from a schema element.
    /// In template mode, string values are produced using Smart Mock matching (if available), otherwise heuristics;
    /// other types produce their example/default or {{faker.*}} placeholders.
    /// In literal mode, string values use Smart Mock matching (if available) then IFakerService;
    /// other types produce their example/default or simple literal values.
    /// </summary>
    private JsonNode? GenerateValue(JsonElement schema, string? propertyName,
        IReadOnlyDictionary<string, string> schemaLookup, HashSet<string> visitedRefs, int depth,
        bool templateMode = false,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        // Depth grows with each nested property, array item, combinator branch and ref hop. At
        // this cap the node yields null, and the calling object or array simply leaves it out.
        if (depth > MaxDepth)
            return null;

        // 1. Check for explicit "example"
        if (schema.TryGetProperty("example", out var example))
            return JsonNodeFromElement(example);

        // 2. Check for "default"
        if (schema.TryGetProperty("default", out var defaultVal))
            return JsonNodeFromElement(defaultVal);

        // 3. Resolve $ref
        if (schema.TryGetProperty("$ref", out var refProp))
        {
            var refPath = refProp.GetString();
            // A $ref that isn't a string falls through to the other keywords instead of failing.
            if (refPath != null)
                return ResolveRef(refPath, schemaLookup, visitedRefs, depth, templateMode, additionalRules);
        }

        // 4. Handle enum — use first value
        if (schema.TryGetProperty("enum", out var enumProp) &&
            enumProp.ValueKind == JsonValueKind.Array &&
            enumProp.GetArrayLength() > 0)
        {
            return JsonNodeFromElement(enumProp[0]);
        }

        // 5. Handle oneOf / anyOf — pick the first variant
        if (schema.TryGetProperty("oneOf", out var oneOf) &&
            oneOf.ValueKind == JsonValueKind.Array &&
            oneOf.GetArrayLength() > 0)
        {
            // oneOf is checked before anyOf, so a schema with both only ever uses the first oneOf
            // variant.
            return GenerateValue(oneOf[0], propertyName, schemaLookup, visitedRefs, depth + 1, templateMode, additionalRules);
        }

        if (schema.TryGetProperty("anyOf", out var anyOf) &&
            anyOf.ValueKind == JsonValueKind.Array &&
            anyOf.GetArrayLength() > 0)
        {
            return GenerateValue(anyOf[0], propertyName, schemaLookup, visitedRefs, depth + 1, templateMode, additionalRules);
        }

        // 6. Handle allOf — merge properties
        if (schema.TryGetProperty("allOf", out var allOf) &&
            allOf.ValueKind == JsonValueKind.Array &&
            allOf.GetArrayLength() > 0)
        {
            // allOf passes the current depth on unchanged; GenerateAllOf adds the single level for
            // its branches.
            return GenerateAllOf(allOf, propertyName, schemaLookup, visitedRefs, depth, templateMode, additionalRules);
        }

        // 7. Infer from "type"
        var type = schema.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String
            ? typeProp.GetString()
            : null;
        // Without "type", an object or array is inferred from "properties" or "items". Anything
        // else, including a type given as an array of names, falls to the default arm and yields
        // null.
        if (type == null)
        {
            // Try to infer type from structure
            if (schema.TryGetProperty("properties", out _))
                type = "object";
            else if (schema.TryGetProperty("items", out _))
                type = "array";
        }

        return type switch
        {
            "object" => GenerateObjectValue(schema, schemaLookup, visitedRefs, depth, templateMode, additionalRules),
            "array" => GenerateArrayValue(schema, propertyName, schemaLookup, visitedRefs, depth, templateMode, additionalRules),
            "string" => GenerateStringValue(schema, propertyName, templateMode, additionalRules),
            "integer" => templateMode
                ? GenerateIntegerTemplate(schema, propertyName, additionalRules)
                : GenerateIntegerValue(schema),
            "number" => templateMode
                ? GenerateNumberTemplate(schema, propertyName, additionalRules)
                : GenerateNumberValue(schema),
            "boolean" => templateMode ? JsonValue.Create("{{faker.boolean}}") : JsonValue.Create(true),
            _ => null
        };
    }

    private JsonNode? GenerateObjectValue(JsonElement schema, IReadOnlyDictionary<string, string> schemaLookup,
        HashSet<string> visitedRefs, int depth, bool templateMode = false,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        var obj = new JsonObject();

        if (schema.TryGetProperty("properties", out var properties) &&
            properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            {
                var value = GenerateValue(prop.Value, prop.Name, schemaLookup, visitedRefs, depth + 1, templateMode, additionalRules);
                // Properties that generate null, such as an explicit null example or a depth
                // overflow, are omitted rather than written as JSON null.
                if (value != null)
                    obj[prop.Name] = value;
            }
        }
        else if (schema.TryGetProperty("additionalProperties", out var addProps) &&
                 addProps.ValueKind != JsonValueKind.False)
        {
            // Generic object without defined properties — generate a key-value pair
            obj["key1"] = templateMode ? JsonValue.Create("{{faker.word}}") : JsonValue.Create("value1");
            obj["key2"] = templateMode ? JsonValue.Create("{{faker.word}}") : JsonValue.Create("value2");
        }

        return obj;
    }

    private JsonNode? GenerateArrayValue(JsonElement schema, string? propertyName,
        IReadOnlyDictionary<string, string> schemaLookup, HashSet<string> visitedRefs, int depth,
        bool templateMode = false,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        var arr = new JsonArray();

        if (schema.TryGetProperty("items", out var items))
        {
            // Each item is generated separately, so literal mode can give two different random
            // values, and nulls shorten the array.
            for (int i = 0; i < ArrayItemCount; i++)
            {
                var item = GenerateValue(items, propertyName, schemaLookup, visitedRefs, depth + 1, templateMode, additionalRules);
                if (item != null)
                    arr.Add(item);
            }
        }

        return arr;
    }

    /// <summary>
    /// Generates a string value. Priority order:
    /// 1. Smart Mock matching pipeline (if smartMockEngine is available and property name given)
    ///    — skips format and heuristics
    /// 2. String format (schema "format" keyword)
    /// 3. Property name heuristics
    /// Else returns {{faker.word}} (template mode) or IFakerService.Generate("word") (literal mode).
    /// </summary>
    private JsonNode? GenerateStringValue(JsonElement schema, string? propertyName,
        bool templateMode = false,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        // 1. Smart Mock matching pipeline — full priority-ordered matching
        if (_smartMockEngine != null)
        {
            // Get the JSON schema format keyword to pass as context
            var jsonSchemaFormat = schema.TryGetProperty("format", out var fmtProp)
                ? fmtProp.GetString()
                : null;

            if (!string.IsNullOrEmpty(propertyName))
            {
                var pipelineResult = _smartMockEngine.FindMatch(propertyName, "string", jsonSchemaFormat, additionalRules, null);
                if (pipelineResult != null)
                {
                    // Template mode keeps only the matched faker type and drops the generated
                    // value, so the value is produced again at runtime.
                    if (templateMode)
                        return JsonValue.Create(FakerPlaceholder(ResolveFakerType(pipelineResult)));
                    return JsonValue.Create(pipelineResult.GeneratedValue);
                }
            }
            else if (jsonSchemaFormat != null)
            {
                // No property name but has format — try pipeline with empty name + format context
                var pipelineResult = _smartMockEngine.FindMatch("", "string", jsonSchemaFormat, additionalRules, null);
                if (pipelineResult != null)
                {
                    if (templateMode)
                        return JsonValue.Create(FakerPlaceholder(ResolveFakerType(pipelineResult)));
                    return JsonValue.Create(pipelineResult.GeneratedValue);
                }
            }

            // Pipeline didn't match — final fallback
            if (!templateMode)
                return JsonValue.Create(_faker.Generate("word"));
            return JsonValue.Create(FakerPlaceholder("word"));
        }

        // Backward-compatible path (no Smart Mock engine): original format + property name heuristic logic

        // 1. Check the "format" keyword
        if (schema.TryGetProperty("format", out var fmt))
        {
            var fakerType = MapFormatToFakerType(fmt.GetString());
            if (fakerType != null)
            {
                if (!templateMode)
                    return JsonValue.Create(_faker.Generate(fakerType));
                return JsonValue.Create(FakerPlaceholder(fakerType));
            }
        }

        // 2. Infer from property name
        if (!string.IsNullOrEmpty(propertyName))
        {
            var inferredType = InferFakerTypeFromPropertyName(propertyName);
            if (inferredType != null)
            {
                if (!templateMode)
                    return JsonValue.Create(_faker.Generate(inferredType));
                return JsonValue.Create(FakerPlaceholder(inferredType));
            }
        }

        // 3. Default to random word
        if (!templateMode)
            return JsonValue.Create(_faker.Generate("word"));
        return JsonValue.Create(FakerPlaceholder("word"));
    }

    /// <summary>
    /// Generates an integer template value, attempting Smart Mock matching first.
    /// </summary>
    private JsonNode? GenerateIntegerTemplate(JsonElement schema, string? propertyName,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules)
    {
        // Numbers are matched by property name only, with no format context. Without a name or a
        // match the generic placeholder is used.
        if (_smartMockEngine != null && !string.IsNullOrEmpty(propertyName))
        {
            var pipelineResult = _smartMockEngine.FindMatch(propertyName, "integer", null, additionalRules, null);
            if (pipelineResult != null)
                return JsonValue.Create(FakerPlaceholder(ResolveFakerType(pipelineResult)));
        }
        // Integer and number templates use a plain placeholder and never carry over minimum or
        // maximum.
        return JsonValue.Create(FakerPlaceholder("integer"));
    }

    /// <summary>
    /// Generates a number template value, attempting Smart Mock matching first.
    /// </summary>
    private JsonNode? GenerateNumberTemplate(JsonElement schema, string? propertyName,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules)
    {
        if (_smartMockEngine != null && !string.IsNullOrEmpty(propertyName))
        {
            var pipelineResult = _smartMockEngine.FindMatch(propertyName, "number", null, additionalRules, null);
            if (pipelineResult != null)
                return JsonValue.Create(FakerPlaceholder(ResolveFakerType(pipelineResult)));
        }
        return JsonValue.Create(FakerPlaceholder("decimal"));
    }

    private static JsonNode? GenerateIntegerValue(JsonElement schema)
    {
        // Bounds that are absent or that don't fit in an int keep the defaults, so the value lands
        // in 1..1000.
        int min = 1, max = 1000;
        if (schema.TryGetProperty("minimum", out var minProp) && minProp.TryGetInt32(out int minVal))
            min = minVal;
        if (schema.TryGetProperty("maximum", out var maxProp) && maxProp.TryGetInt32(out int maxVal))
            max = maxVal;
        // A minimum above the maximum collapses the range to the single value max instead of
        // letting the random call throw.
        if (min > max) min = max;
        // NextInt64 with an exclusive upper bound of max + 1 makes max reachable; widening to long
        // first keeps int.MaxValue + 1 from overflowing. Example: minimum 5, maximum 7 draws from
        // 5, 6 or 7.
        return JsonValue.Create((int)Random.Shared.NextInt64(min, (long)max + 1));
    }

    private static JsonNode? GenerateNumberValue(JsonElement schema)
    {
        double min = 0, max = 1000;
        if (schema.TryGetProperty("minimum", out var minProp) && minProp.TryGetDouble(out double minVal))
            min = minVal;
        if (schema.TryGetProperty("maximum", out var maxProp) && maxProp.TryGetDouble(out double maxVal))
            max = maxVal;
        // An inverted range becomes zero-width, so the value is exactly max.
        if (min > max) min = max;
        // The result lies in [min, max) and is rounded to two decimals. Example: min 0, max 1000
        // and a draw of 0.123456 give 123.46.
        return JsonValue.Create(Math.Round(min + Random.Shared.NextDouble() * (max - min), 2));
    }

    private JsonNode? GenerateAllOf(JsonElement allOf, string? propertyName,
        IReadOnlyDictionary<string, string> schemaLookup, HashSet<string> visitedRefs, int depth,
        bool templateMode = false,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        var merged = new JsonObject();

        foreach (var subSchema in allOf.EnumerateArray())
        {
            var generated = GenerateValue(subSchema, propertyName, schemaLookup, visitedRefs, depth + 1, templateMode, additionalRules);
            // Branches that generate a non-object value, or null, add nothing to the merge.
            if (generated is JsonObject obj)
            {
                foreach (var kvp in obj)
                {
                    // Later branches overwrite earlier keys with the same name. Each value is
                    // cloned because a JsonNode can belong to only one parent.
                    merged[kvp.Key] = kvp.Value?.DeepClone();
                }
            }
        }

        // If no branch produced an object, for example an allOf of primitives, the result is null
        // and not an empty object.
        return merged.Count > 0 ? merged : null;
    }

    private JsonNode? ResolveRef(string refPath, IReadOnlyDictionary<string, string> schemaLookup,
        HashSet<string> visitedRefs, int depth,
        bool templateMode = false,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null)
    {
        // Circular reference guard
        if (!visitedRefs.Add(refPath))
            return new JsonObject();

        if (!schemaLookup.TryGetValue(refPath, out var schemaJson))
        {
            // Every exit removes the ref again, so a sibling that uses the same ref is still
            // expanded and not taken for a cycle.
            visitedRefs.Remove(refPath);
            return new JsonObject();
        }

        try
        {
            using var doc = JsonDocument.Parse(schemaJson);
            // The property name is dropped here, so strings reached through a ref are matched only
            // on their own format, never on the name of the property that pointed to them.
            var result = GenerateValue(doc.RootElement, null, schemaLookup, visitedRefs, depth + 1, templateMode, additionalRules);
            visitedRefs.Remove(refPath);
            return result;
        }
        catch
        {
            visitedRefs.Remove(refPath);
            return new JsonObject();
        }
    }

    /// <summary>
    /// Doubled braces in the interpolated string produce literal braces. Example: "email" becomes
    /// {{faker.email}}.
    /// </summary>
    private static string FakerPlaceholder(string fakerType) => $"{{{{faker.{fakerType}}}}}";

    /// <summary>
    /// Resolves the faker type for a SmartMockMatchResult.
    /// </summary>
    private static string ResolveFakerType(SmartMockMatchResult match)
    {
        return match.FakerType;
    }

    private static string? MapFormatToFakerType(string? format)
    {
        // Formats are matched without regard to case; an unknown or missing format gives null so
        // the caller falls back to name heuristics.
        return format?.ToLowerInvariant() switch
        {
            "email" => "email",
            "date-time" => "datetime",
            "date" => "date",
            "uuid" => "uuid",
            "uri" or "url" => "url",
            "ipv4" => "ipv4",
            "ipv6" => "ipv6",
            "int32" => "integer",
            "int64" => "id",
            "float" or "double" => "decimal",
            "phone" => "phone",
            _ => null
        };
    }

    private static string? InferFakerTypeFromPropertyName(string propertyName)
    {
        var lower = propertyName.ToLowerInvariant();

        // Checks run in order and the first match wins, so earlier substrings take precedence.
        // Example: "emailName" gives email, and "hostname" gives fullname because "name" is tested
        // before "ip".
        if (lower.Contains("email"))
            return "email";
        if (lower is "firstname" or "first_name")
            return "firstname";
        if (lower is "lastname" or "last_name")
            return "lastname";
        // A name containing "username" is excluded here so that the next check can return
        // username.
        if (lower.Contains("name") && !lower.Contains("username"))
            return "fullname";
        if (lower.Contains("username") || lower.Contains("login"))
            return "username";
        if (lower.Contains("phone") || lower.Contains("mobile") || lower.Contains("tel"))
            return "phone";
        if (lower.Contains("city"))
            return "city";
        if (lower.Contains("country"))
            return "country";
        if (lower.Contains("address") || lower.Contains("street"))
            return "streetaddress";
        if (lower.Contains("zip") || lower.Contains("postal"))
            return "zipcode";
        if (lower.Contains("url") || lower.Contains("website") || lower.Contains("link"))
            return "url";
        if (lower.Contains("avatar") || lower.Contains("image") || lower.Contains("photo"))
            return "url";
        if (lower.Contains("company") || lower.Contains("organization"))
            return "company";
        // Substring matching means "subtitle" also maps to jobtitle.
        if (lower.Contains("title") || lower.Contains("jobtitle"))
            return "jobtitle";
        if (lower.Contains("description") || lower.Contains("bio") || lower.Contains("about") || lower.Contains("summary"))
            return "sentence";
        if (lower.Contains("domain"))
            return "domain";
        // This catches any name containing "ip", such as "description" (already taken above) or
        // "shipping", which maps to ipv4.
        if (lower.Contains("ip"))
            return "ipv4";
        // The name was lowercased above, so the "Id" suffix can never match; camel-case names like
        // "userId" don't reach id here.
        if (lower == "id" || lower.EndsWith("_id") || lower.EndsWith("Id"))
            return "id";

        return null;
    }

    private static JsonNode? JsonNodeFromElement(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => JsonValue.Create(element.GetString()),
            JsonValueKind.Number => element.TryGetInt64(out var l) ? JsonValue.Create(l) : JsonValue.Create(element.GetDouble()),
            JsonValueKind.True => JsonValue.Create(true),
            JsonValueKind.False => JsonValue.Create(false),
            JsonValueKind.Null => null,
            JsonValueKind.Object or JsonValueKind.Array => JsonNode.Parse(element.GetRawText()),
            _ => null
        };
    }
}
