/*
 * Converts raw fixture text in YAML or JSON into a normalized JSON string and counts its top-level
 * entries. NormalizeToJson dispatches on the format and turns parser failures into
 * ValidationException with a code. YAML is deserialized into a loose object graph, walked
 * recursively into string-keyed dictionaries, lists and typed scalars, and then serialized.
 * CountEntries never throws and reports 0 for blank or unparsable input.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Exceptions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class FixtureContentService : IFixtureContentService
{
    /// <summary>
    /// The deserializer and options are static, so one instance serves every call.
    /// </summary>
    private static readonly IDeserializer YamlDeserializer = new DeserializerBuilder().Build();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    public string NormalizeToJson(string contentRaw, FixtureFormat format)
    {
        // Blank input throws ArgumentException before any format check, not ValidationException.
        ArgumentException.ThrowIfNullOrWhiteSpace(contentRaw);

        try
        {
            return format switch
            {
                FixtureFormat.Yaml => YamlToJson(contentRaw),
                FixtureFormat.Json => NormalizeJson(contentRaw),
                _ => throw new ValidationException($"Unsupported fixture format '{format}'.", "FIXTURE_FORMAT_UNSUPPORTED"),
            };
        }
        catch (YamlException yamlException)
        {
            // The message carries the parser's start line and column.
            throw new ValidationException(
                $"Invalid YAML at line {yamlException.Start.Line}, column {yamlException.Start.Column}: {yamlException.Message}",
                "FIXTURE_YAML_INVALID");
        }
        catch (JsonException jsonException)
        {
            throw new ValidationException($"Invalid JSON: {jsonException.Message}", "FIXTURE_JSON_INVALID");
        }
    }

    public int CountEntries(string contentJson)
    {
        if (string.IsNullOrWhiteSpace(contentJson))
            return 0;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(contentJson);
        }
        catch (JsonException)
        {
            return 0;
        }

        // An object counts properties, an array counts elements and a scalar counts 0:
        // {"a":1,"b":2} gives 2.
        return root switch
        {
            JsonObject obj => obj.Count,
            JsonArray arr => arr.Count,
            _ => 0,
        };
    }

    private static string NormalizeJson(string contentRaw)
    {
        // The literal "null" parses to a null node and is rejected with its own code.
        var node = JsonNode.Parse(contentRaw)
                   ?? throw new ValidationException("Fixture JSON content cannot be null.", "FIXTURE_JSON_NULL");
        return node.ToJsonString(JsonOptions);
    }

    private static string YamlToJson(string contentRaw)
    {
        var parsed = YamlDeserializer.Deserialize<object?>(contentRaw);
        // A null parse result is rejected instead of becoming JSON null.
        if (parsed is null)
            throw new ValidationException("Fixture YAML content cannot be empty.", "FIXTURE_YAML_EMPTY");

        var converted = ConvertYamlGraph(parsed);
        return JsonSerializer.Serialize(converted, JsonOptions);
    }

    private static object? ConvertYamlGraph(object? input)
    {
        return input switch
        {
            null => null,
            IDictionary<object, object?> dict => ConvertDictionary(dict),
            IList<object?> list => ConvertList(list),
            string scalar => ConvertScalar(scalar),
            _ => input,
        };
    }

    private static Dictionary<string, object?> ConvertDictionary(IDictionary<object, object?> source)
    {
        var destination = new Dictionary<string, object?>(source.Count);
        foreach (var kvp in source)
        {
            // Keys are turned into strings and a null key becomes "", so keys that stringify alike
            // collide and the last one wins.
            var key = kvp.Key?.ToString() ?? string.Empty;
            destination[key] = ConvertYamlGraph(kvp.Value);
        }

        return destination;
    }

    private static List<object?> ConvertList(IList<object?> source)
    {
        var destination = new List<object?>(source.Count);
        foreach (var item in source)
            destination.Add(ConvertYamlGraph(item));

        return destination;
    }

    /// <summary>
    /// Checks run in order bool, null, long, double, then string: "TRUE" gives true, "~" gives
    /// null, "007" gives 7, "4.2" gives 4.2, and "yes" stays a string.
    /// </summary>
    private static object? ConvertScalar(string text)
    {
        if (text.Length == 0)
            return text;

        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.Equals(text, "null", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "~", StringComparison.Ordinal))
            return null;

        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asLong))
            return asLong;

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDouble))
            return asDouble;

        return text;
    }
}
