/*
 * Generates mock JSON payloads from JSON Schema or OpenAPI schema text, picking fake values by
 * schema format, by field-name matching rules, or by numeric bounds. GenerateFromSchema parses the
 * schema and passes its root to GenerateValue. GenerateValue recurses through $ref, enum, oneOf,
 * anyOf, allOf, objects and arrays, and hands scalar types to one generator per type. Those
 * generators call FindMatch, which tries the format mapping, then caller-supplied rules, then
 * built-in rules, and asks the faker service for a value of the chosen faker type. A visited-ref
 * set and a depth counter travel down each call chain to stop cycles. A regex cache kept for the
 * engine's lifetime holds compiled wildcard and regex patterns across calls.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Smart Mock Engine that uses intelligent pattern matching and a faker service
/// to generate realistic mock payloads for API simulation.
/// </summary>
public class SmartMockEngine : ISmartMockEngine
{
    private readonly IFakerService _faker;
    /// <summary>
    /// Loaded once when the engine is built and read-only afterwards; FindMatch consults these only
    /// after any caller-supplied rules fail to match.
    /// </summary>
    private readonly IReadOnlyList<SmartMockMatchingRule> _builtInRules;

    /// <summary>Maximum recursion depth to prevent infinite loops with circular $refs.</summary>
    private const int MaxDepth = 10;

    /// <summary>Default number of items to generate for arrays.</summary>
    private const int DefaultArrayItemCount = 2;

    /// <summary>Cache for compiled regex patterns to improve performance.</summary>
    private readonly ConcurrentDictionary<string, Regex> _regexCache = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="SmartMockEngine"/> class.
    /// </summary>
    /// <param name="faker">The faker service for generating fake data.</param>
    public SmartMockEngine(IFakerService faker)
    {
        _faker = faker;
        _builtInRules = BuiltInMatchingRules.GetAll();
    }

    /// <inheritdoc />
    public string? GenerateFromSchema(
        string? schemaJson,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null,
        FakerSettings? settings = null)
    {
        // Blank input yields null rather than "{}", so callers can tell "no schema" apart from
        // "schema could not be used".
        if (string.IsNullOrWhiteSpace(schemaJson))
            return null;

        // Any exception during parsing or generation, including one from a nested step that no
        // inner catch handled, is turned into the literal "{}".
        try
        {
            using var doc = JsonDocument.Parse(schemaJson);

            // A fresh visited-ref set per call means cycle detection covers only this one
            // generation, never earlier calls.
            var result = GenerateValue(
                doc.RootElement,
                propertyName: null,
                schemaLookup,
                additionalRules,
                visitedRefs: new HashSet<string>(),
                depth: 0,
                settings);

            // A null root result, for example a schema whose type is "null" or unknown, makes this
            // method return null; otherwise the output is compact JSON.
            return result?.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }
        catch
        {
            return "{}";
        }
    }

    /// <inheritdoc />
    public SmartMockMatchResult? FindMatch(
        string? fieldName,
        string? schemaType,
        string? schemaFormat = null,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null,
        FakerSettings? settings = null)
    {
        // 1) Format-based matching
        var mappedType = MapFormatToFakerType(schemaFormat);
        // A recognised format wins over both the field name and the schema type. For example,
        // format "email" on a field named "userName" yields an email, and the result carries no
        // rule.
        if (mappedType is not null)
        {
            return new SmartMockMatchResult(
                null,
                SmartMockMatchSource.SchemaFormat,
                _faker.Generate(mappedType, settings),
                mappedType);
        }

        // Map schema type to MatchingDataType
        var dataType = SchemaTypeToDataType(schemaType);

        // If custom rules are provided, they take precedence over the built-in rules
        if (additionalRules is { Count: > 0 })
        {
            // If no custom rule matches, control falls through to the built-in rules, so custom
            // rules refine rather than replace them.
            var customMatch = FindMatchingRule(fieldName, dataType, additionalRules);
            if (customMatch is not null)
            {
                return new SmartMockMatchResult(
                    customMatch,
                    SmartMockMatchSource.CustomRule,
                    _faker.Generate(customMatch.FakerType, settings),
                    customMatch.FakerType);
            }
        }

        var best = FindMatchingRule(fieldName, dataType, _builtInRules);
        if (best is not null)
        {
            return new SmartMockMatchResult(
                best,
                SmartMockMatchSource.BuiltInRule,
                _faker.Generate(best.FakerType, settings),
                best.FakerType);
        }

        // Null tells each caller to use its own fallback, such as a random word or number.
        return null;
    }

    #region Schema Recursion

    /// <summary>
    /// Checks keywords in a fixed precedence: depth limit, example, default, $ref, enum, oneOf,
    /// anyOf, allOf, then type. The first keyword present decides the value, so a schema with both
    /// "enum" and "type" always yields an enum member.
    /// </summary>
    private JsonNode? GenerateValue(
        JsonElement schema,
        string? propertyName,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        HashSet<string> visitedRefs,
        int depth,
        FakerSettings? settings = null)
    {
        // A null here is dropped by callers: object properties and array items that exceed the
        // depth are omitted, not written as JSON null.
        if (depth > MaxDepth)
            return null;

        // Priority 1: If the schema has an example or default, use it directly
        if (schema.TryGetProperty("example", out var example))
            return JsonNodeFromElement(example);

        // Default is reached only when there is no example. Either value is returned as written
        // with no type check, so "example": "abc" on an integer schema yields the string "abc".
        if (schema.TryGetProperty("default", out var defaultValue))
            return JsonNodeFromElement(defaultValue);

        // ---- $ref handling ── e.g. "$ref": "#/components/schemas/User"
        if (schema.TryGetProperty("$ref", out var refElement))
        {
            // A JSON null $ref falls through to the later keywords. A non-string $ref makes
            // GetString throw, and the nearest enclosing catch, in ResolveRef or
            // GenerateFromSchema, turns that into an empty object.
            var refPath = refElement.GetString();
            if (refPath is not null)
                return ResolveRef(refPath, schemaLookup, additionalRules, visitedRefs, depth, settings);
        }

        // ---- Enum handling ── pick a random value from the enum array
        if (schema.TryGetProperty("enum", out var enumValues) &&
            enumValues.ValueKind == JsonValueKind.Array &&
            enumValues.GetArrayLength() > 0)
        {
            // Next's upper bound is exclusive, so an enum of three values gives an index of 0, 1
            // or 2.
            var index = Random.Shared.Next(enumValues.GetArrayLength());
            return JsonNodeFromElement(enumValues[index]);
        }

        // ---- oneOf / anyOf ── pick the first schema; allOf ── merge all schemas
        if (schema.TryGetProperty("oneOf", out var oneOf) &&
            oneOf.ValueKind == JsonValueKind.Array &&
            oneOf.GetArrayLength() > 0)
        {
            // Only the first alternative is ever used, one level deeper.
            return GenerateValue(oneOf[0], propertyName, schemaLookup, additionalRules, visitedRefs, depth + 1, settings);
        }

        if (schema.TryGetProperty("anyOf", out var anyOf) &&
            anyOf.ValueKind == JsonValueKind.Array &&
            anyOf.GetArrayLength() > 0)
        {
            // Reached only when there is no usable oneOf; again only the first alternative is
            // used.
            return GenerateValue(anyOf[0], propertyName, schemaLookup, additionalRules, visitedRefs, depth + 1, settings);
        }

        if (schema.TryGetProperty("allOf", out var allOf) &&
            allOf.ValueKind == JsonValueKind.Array &&
            allOf.GetArrayLength() > 0)
        {
            // Depth is passed unchanged because GenerateAllOf adds one for each sub-schema.
            return GenerateAllOf(allOf, propertyName, schemaLookup, additionalRules, visitedRefs, depth, settings);
        }

        // ---- Determine the type
        var type = schema.TryGetProperty("type", out var typeElement)
            ? (typeElement.ValueKind == JsonValueKind.Array
                ? typeElement.EnumerateArray()
                    .Where(t => t.ValueKind == JsonValueKind.String)
                    .Select(t => t.GetString())
                    .FirstOrDefault(t => t != "null")
                : typeElement.GetString())
            : null;

        // If no type but has properties, treat as object
        if (type is null && schema.TryGetProperty("properties", out _))
            type = "object";
        else if (type is null && schema.TryGetProperty("items", out _))
            type = "array";

        // A type array picks its first non-"null" string, so ["null","string"] becomes "string".
        // Type names are compared case-sensitively, and anything unlisted yields null.
        return type switch
        {
            "object" => GenerateObjectValue(schema, schemaLookup, additionalRules, visitedRefs, depth, settings),
            "array" => GenerateArrayValue(schema, propertyName, schemaLookup, additionalRules, visitedRefs, depth, settings),
            "string" => GenerateSmartStringValue(schema, propertyName, additionalRules, settings),
            "integer" => GenerateSmartIntegerValue(schema, propertyName, additionalRules, settings),
            "number" => GenerateSmartNumberValue(schema, propertyName, additionalRules, settings),
            "boolean" => GenerateSmartBooleanValue(propertyName, additionalRules, settings),
            _ => null // "null" type or unknown
        };
    }

    /// <summary>
    /// Each property is generated one level deeper, and its name is passed along so field-name
    /// rules can apply to it. The "required" keyword is not consulted: every listed property is
    /// attempted.
    /// </summary>
    private JsonNode? GenerateObjectValue(
        JsonElement schema,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        HashSet<string> visitedRefs,
        int depth,
        FakerSettings? settings = null)
    {
        var result = new JsonObject();

        // A missing "properties" or a non-object "properties" value both take this path.
        if (!schema.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != JsonValueKind.Object)
        {
            // No defined properties - handle additionalProperties
            if (schema.TryGetProperty("additionalProperties", out var additionalProps) &&
                additionalProps.ValueKind != JsonValueKind.False)
            {
                // Any additionalProperties value other than false, such as true or a schema,
                // produces these two fixed placeholder entries; the schema itself is not used.
                // Without the keyword the object stays empty.
                result["key1"] = JsonValue.Create("value1");
                result["key2"] = JsonValue.Create("value2");
            }
            return result;
        }

        // Properties are written in schema order.
        foreach (var property in properties.EnumerateObject())
        {
            var value = GenerateValue(
                property.Value,
                property.Name,
                schemaLookup,
                additionalRules,
                visitedRefs,
                depth + 1,
                settings);

            // Properties whose value came back null are left out rather than written as JSON null.
            if (value is not null)
                result[property.Name] = value;
        }

        return result;
    }

    private JsonNode? GenerateArrayValue(
        JsonElement schema,
        string? propertyName,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        HashSet<string> visitedRefs,
        int depth,
        FakerSettings? settings = null)
    {
        var result = new JsonArray();

        if (!schema.TryGetProperty("items", out var items))
        {
            // Without an items schema the result is always an empty array, never null.
            return result; // Empty array if no items schema
        }

        // The same items schema is generated twice, independently, so faker values usually differ
        // between items. The array's property name is reused, so items of a "tags" array match
        // rules for "tags". Null items are skipped, which can leave fewer than two.
        for (int i = 0; i < DefaultArrayItemCount; i++)
        {
            // Because ResolveRef removes a ref from visitedRefs after resolving it, each item
            // resolves the same $ref again instead of seeing a false cycle.
            var itemValue = GenerateValue(items, propertyName, schemaLookup, additionalRules, visitedRefs, depth + 1, settings);
            if (itemValue is not null)
                result.Add(itemValue);
        }

        return result;
    }

    #endregion

    #region Smart Value Generation

    private JsonNode? GenerateSmartStringValue(
        JsonElement schema,
        string? propertyName,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        FakerSettings? settings = null)
    {
        // Check schema format (OpenAPI format property) first
        var format = schema.TryGetProperty("format", out var formatElement)
            ? formatElement.GetString()
            : null;

        // 1) Try format-based matching (highest priority)
        if (!string.IsNullOrEmpty(propertyName))
        {
            // With a field name, FindMatch checks the format itself first, then the rules. A
            // non-null match is returned as a string even if the faker output looks numeric.
            var match = FindMatch(propertyName, "string", format, additionalRules, settings);
            if (match is not null)
                return JsonValue.Create(match.GeneratedValue);
        }
        else if (format is not null)
        {
            // Without a name, for example at the root or inside a resolved $ref, only the format
            // can pick the faker type.
            var mappedType = MapFormatToFakerType(format);
            if (mappedType is not null)
                return JsonValue.Create(_faker.Generate(mappedType, settings));
        }

        // Fallback
        return JsonValue.Create(_faker.Generate("word", settings));
    }

    private JsonNode? GenerateSmartIntegerValue(
        JsonElement schema,
        string? propertyName,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        FakerSettings? settings = null)
    {
        int min = 1;
        int max = 1000;
        var hasMin = schema.TryGetProperty("minimum", out var minEl) && minEl.TryGetInt32(out min);
        var hasMax = schema.TryGetProperty("maximum", out var maxEl) && maxEl.TryGetInt32(out max);

        // Explicit bounds take precedence over any field-name rule. Example: only "minimum": 2000
        // gives max 1000, then min is clamped to 1000, so the value is always 1000.
        if (hasMin || hasMax)
        {
            // A failed TryGetInt32 still writes 0 to its out variable, so the defaults are
            // restored here. For example, "minimum": 1.5 with "maximum": 10 yields the range
            // 1..10, not 0..10.
            if (!hasMin) min = 1;
            if (!hasMax) max = 1000;
            // Next's upper bound is exclusive, hence max + 1. Clamping min keeps Next from
            // throwing when min is greater than max. The bound is computed as a long so that
            // a maximum of int.MaxValue does not overflow.
            if (min > max) min = max;
            return JsonValue.Create((int)Random.Shared.NextInt64(min, (long)max + 1));
        }

        if (!string.IsNullOrEmpty(propertyName))
        {
            // Reached only when neither bound parsed as an int.
            var match = FindMatch(propertyName, "integer", null, additionalRules, settings);
            if (match is not null)
            {
                // Numeric faker output becomes a JSON number. Anything else is kept as a JSON
                // string even though the schema says integer.
                if (int.TryParse(match.GeneratedValue, out var intVal))
                    return JsonValue.Create(intVal);
                return JsonValue.Create(match.GeneratedValue);
            }
        }

        // Inclusive range 1..1000, since Next excludes its upper bound.
        return JsonValue.Create(Random.Shared.Next(1, 1001));
    }

    private JsonNode? GenerateSmartNumberValue(
        JsonElement schema,
        string? propertyName,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        FakerSettings? settings = null)
    {
        // A failed TryGetDouble writes 0 into its variable. For min that equals the default; for
        // max, the default is restored below.
        double min = 0;
        double max = 1000;
        var hasMin = schema.TryGetProperty("minimum", out var minEl) && minEl.TryGetDouble(out min);
        var hasMax = schema.TryGetProperty("maximum", out var maxEl) && maxEl.TryGetDouble(out max);

        if (hasMin || hasMax)
        {
            if (!hasMin) min = 0;
            if (!hasMax) max = 1000;
            if (min > max) min = max;
            // NextDouble is in [0,1), so with min 10 and max 20 the value lies in [10,20) before
            // rounding. Rounding to two places can still give 20.00.
            var value = min + (Random.Shared.NextDouble() * (max - min));
            return JsonValue.Create(Math.Round(value, 2));
        }

        if (!string.IsNullOrEmpty(propertyName))
        {
            var match = FindMatch(propertyName, "number", null, additionalRules, settings);
            // The value is parsed with the invariant culture so "1.5" works under any locale.
            // Non-numeric faker output is ignored and the random fallback is used, unlike the
            // integer path.
            if (match is not null && double.TryParse(match.GeneratedValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dblVal))
                return JsonValue.Create(Math.Round(dblVal, 2));
        }

        // A random value between 0 and 1000, rounded to two decimals.
        return JsonValue.Create(Math.Round(Random.Shared.NextDouble() * 1000, 2));
    }

    private JsonNode? GenerateSmartBooleanValue(
        string? propertyName,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        FakerSettings? settings = null)
    {
        if (!string.IsNullOrEmpty(propertyName))
        {
            var match = FindMatch(propertyName, "boolean", null, additionalRules, settings);
            // bool.TryParse accepts "true" or "false" in any case. Any other faker output falls
            // back to a coin flip.
            if (match is not null && bool.TryParse(match.GeneratedValue, out var boolVal))
                return JsonValue.Create(boolVal);
        }

        // Next(2) returns 0 or 1, so each value is about equally likely.
        return JsonValue.Create(Random.Shared.Next(2) == 0);
    }

    #endregion

    #region Matching Logic

    /// <summary>
    /// Finds the best matching rule for a given field name and data type.
    /// Uses a priority system: lower ConditionType wins, then lower SortOrder.
    /// </summary>
    private SmartMockMatchingRule? FindMatchingRule(
        string? fieldName,
        MatchingDataType dataType,
        IReadOnlyList<SmartMockMatchingRule> rules)
    {
        SmartMockMatchingRule? bestMatch = null;
        // Tracks the best rule's ConditionType as an int. Int.MaxValue guarantees the first
        // eligible matching rule is taken.
        var bestScore = int.MaxValue; // lower is better

        foreach (var rule in rules)
        {
            if (!rule.IsEnabled)
                continue;

            // DataType must match or be Any
            if (rule.DataType != MatchingDataType.Any && rule.DataType != dataType)
                continue;

            // Skip rules that cannot beat the current best match
            var matchScore = (int)rule.ConditionType;
            // A rule with a smaller ConditionType value beats any rule with a larger one, whatever
            // their SortOrder. Skipping before MatchesCondition avoids running regexes that cannot
            // win.
            if (matchScore > bestScore)
                continue;
            // Within the same ConditionType only a strictly smaller SortOrder wins, so among equal
            // SortOrders the earliest rule in the list is kept.
            if (matchScore == bestScore && bestMatch is not null && rule.SortOrder >= bestMatch.SortOrder)
                continue;

            // Check if the condition matches
            if (MatchesCondition(rule, fieldName))
            {
                bestMatch = rule;
                bestScore = matchScore;
            }
        }

        return bestMatch;
    }

    /// <summary>
    /// Checks if a field name matches the rule's condition.
    /// </summary>
    private bool MatchesCondition(SmartMockMatchingRule rule, string? fieldName)
    {
        // Any other condition type never matches.
        return rule.ConditionType switch
        {
            MatchingConditionType.Exact => MatchesExact(rule.ConditionDetails, fieldName, rule.CaseSensitive),
            MatchingConditionType.Wildcard => MatchesWildcard(rule.ConditionDetails, fieldName, rule.CaseSensitive),
            MatchingConditionType.Regex => MatchesRegex(rule.ConditionDetails, fieldName, rule.CaseSensitive),
            _ => false
        };
    }

    /// <summary>
    /// Exact match comparison.
    /// </summary>
    private static bool MatchesExact(string? pattern, string? input, bool caseSensitive)
    {
        var comparison = caseSensitive
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        return string.Equals(pattern, input, comparison);
    }

    /// <summary>
    /// Converts a wildcard pattern (* = any characters) to regex and matches.
    /// Uses cached regex instances for better performance.
    /// Supports multi-wildcard patterns like *api*key, *Token*, etc.
    /// </summary>
    private bool MatchesWildcard(string? pattern, string? input, bool caseSensitive)
    {
        // Use cached regex for better performance
        var cacheKey = $"wc:{(caseSensitive ? "s" : "i")}:{pattern}";
        // The key holds the case flag, so one pattern gets separate case-sensitive and
        // case-insensitive regexes, and the "wc"/"rx" prefix keeps wildcard and regex patterns
        // with the same text apart. Escape makes every other character literal, so "*api*key"
        // becomes "^.*api.*key$", which matches "myApiKey" when case is ignored.
        var regex = _regexCache.GetOrAdd(cacheKey, _ =>
        {
            var regexPattern = System.Text.RegularExpressions.Regex.Escape(pattern!).Replace("\\*", ".*");
            var options = caseSensitive
                ? RegexOptions.Compiled
                : RegexOptions.Compiled | RegexOptions.IgnoreCase;
            return new Regex("^" + regexPattern + "$", options);
        });
        return regex.IsMatch(input!);
    }

    /// <summary>
    /// Matches using regex. Uses cached regex instances for better performance.
    /// </summary>
    private bool MatchesRegex(string? pattern, string? input, bool caseSensitive)
    {
        var cacheKey = $"rx:{(caseSensitive ? "s" : "i")}:{pattern}";
        var regex = _regexCache.GetOrAdd(cacheKey, _ =>
        {
            var options = caseSensitive ? RegexOptions.Compiled : RegexOptions.Compiled | RegexOptions.IgnoreCase;
            // The pattern is not anchored here, so it matches anywhere in the field name unless
            // the rule text itself adds ^ or $.
            return new Regex(pattern!, options, matchTimeout: TimeSpan.FromMilliseconds(100));
        });

        // A match running past the 100 ms timeout counts as no match, so a slow pattern cannot
        // hang generation.
        try { return regex.IsMatch(input!); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    #endregion

    #region Type Mapping

    /// <summary>
    /// Maps an OpenAPI/Swagger format property to a faker type string.
    /// </summary>
    private static string? MapFormatToFakerType(string? format) => format?.ToLowerInvariant() switch
    {
        "email"               => "email",
        "date-time"           => "datetime",
        "date"                => "date",
        "time"                => "time",
        "uuid"                => "uuid",
        "uri" or "url"        => "url",
        "ipv4"                => "ipv4",
        "ipv6"                => "ipv6",
        "int32"               => "integer",
        "int64"               => "id",
        "float" or "double"   => "decimal",
        "phone"               => "phone",
        "hostname"            => "domain",
        "password"            => "password",
        _                     => null
    };

    /// <summary>
    /// "object", "array", null and unknown types map to Any, and then only rules whose DataType is
    /// Any can match.
    /// </summary>
    private static MatchingDataType SchemaTypeToDataType(string? schemaType) =>
        schemaType?.ToLowerInvariant() switch
        {
            "string" => MatchingDataType.String,
            "integer" => MatchingDataType.Integer,
            "number" => MatchingDataType.Number,
            "boolean" => MatchingDataType.Boolean,
            _ => MatchingDataType.Any
        };

    #endregion

    #region Helpers

    /// <summary>
    /// Resolves a JSON Schema $ref path to the referenced schema and generates data.
    /// Supports refs like "#/components/schemas/User" or "#/definitions/User".
    /// </summary>
    private JsonNode? ResolveRef(
        string refPath,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        HashSet<string> visitedRefs,
        int depth,
        FakerSettings? settings = null)
    {
        // Detect circular references
        if (!visitedRefs.Add(refPath))
            return new JsonObject(); // Return empty object to break cycle

        // The lookup is keyed by the full ref string, such as "#/components/schemas/User". An
        // unknown ref yields an empty object, and its path is removed again so it does not linger
        // in the visited set.
        if (!schemaLookup.TryGetValue(refPath, out var refSchemaJson))
        {
            visitedRefs.Remove(refPath);
            return new JsonObject();
        }

        try
        {
            // The referenced schema text is parsed anew on every resolution.
            using var doc = JsonDocument.Parse(refSchemaJson);
            // The property name is not passed on, so field-name rules do not apply to the
            // referenced schema's own root value.
            var result = GenerateValue(doc.RootElement, null, schemaLookup, additionalRules, visitedRefs, depth + 1, settings);
            // Removing the ref after resolving limits cycle detection to the current descent path.
            // Two sibling properties that both reference User each get a full User, while User
            // containing User gets an empty object at the inner level.
            visitedRefs.Remove(refPath);
            return result;
        }
        catch
        {
            // Any parse or generation failure inside the referenced schema becomes an empty
            // object, and the ref is still released.
            visitedRefs.Remove(refPath);
            return new JsonObject();
        }
    }

    /// <summary>
    /// Generates data for allOf combined schemas by merging all sub-schemas.
    /// </summary>
    private JsonNode? GenerateAllOf(
        JsonElement allOf,
        string? propertyName,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules,
        HashSet<string> visitedRefs,
        int depth,
        FakerSettings? settings = null)
    {
        // For allOf, generate from each schema and merge the results
        var merged = new JsonObject();

        // Only sub-schemas that produce objects contribute; scalar or array results are discarded.
        foreach (var subSchema in allOf.EnumerateArray())
        {
            var result = GenerateValue(subSchema, propertyName, schemaLookup, additionalRules, visitedRefs, depth + 1, settings);
            if (result is JsonObject obj)
            {
                foreach (var kvp in obj)
                {
                    // Later sub-schemas overwrite earlier keys with the same name. The clone is
                    // needed because a JsonNode can belong to only one parent, and each value is
                    // still attached to obj.
                    merged[kvp.Key] = kvp.Value?.DeepClone();
                }
            }
        }

        // An allOf whose parts contribute no keys, for example two unresolvable refs, yields null,
        // so the enclosing property is omitted.
        return merged.Count > 0 ? merged : null;
    }

    /// <summary>
    /// Converts a JsonElement value to a JsonNode.
    /// </summary>
    private static JsonNode? JsonNodeFromElement(JsonElement element)
    {
        // Integral numbers that fit in a long stay integral, and others such as 3.5 become
        // doubles. A JSON null yields null, so the property is omitted. Objects and arrays are
        // re-parsed from raw text, which detaches them from the JsonDocument that is disposed when
        // generation returns.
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

    #endregion
}
