using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Infers a JSON Schema (draft 2020-12 subset: type, properties, required, items) from one or
/// more JSON examples. Properties present in every object example are required; values whose
/// types differ across examples get a type list.
/// </summary>
public sealed class JsonSchemaInferrer : IJsonSchemaInferrer
{
    /// <summary>
    /// Blank examples are skipped, and with none left the result is the empty schema {}. An example
    /// that is not valid JSON makes JsonNode.Parse throw.
    /// </summary>
    public string InferSchema(params string[] jsonExamples)
    {
        var samples = jsonExamples
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => JsonNode.Parse(e))
            .ToList();

        var schema = samples.Count == 0 ? new JsonObject() : Infer(samples);
        return schema.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonObject Infer(IReadOnlyList<JsonNode?> samples)
    {
        var types = samples.Select(TypeOf).Distinct().ToList();
        var schema = new JsonObject();

        // An integer seen beside a number is reported as number only.
        if (types.Contains("number")) types.Remove("integer");
        schema["type"] = types.Count == 1
            ? types[0]
            : new JsonArray(types.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray());

        var objects = samples.OfType<JsonObject>().ToList();
        if (objects.Count > 0)
        {
            var properties = new JsonObject();
            // Property names keep their first-seen order across the examples.
            var names = objects.SelectMany(o => o.Select(p => p.Key)).Distinct().ToList();
            foreach (var name in names)
            {
                var values = objects.Where(o => o.ContainsKey(name)).Select(o => o[name]).ToList();
                properties[name] = Infer(values);
            }

            schema["properties"] = properties;
            // {"a":1,"b":2} and {"a":3} give properties a and b, with only a required.
            var required = names.Where(n => objects.All(o => o.ContainsKey(n))).ToList();
            if (required.Count > 0)
                schema["required"] = new JsonArray(required.Select(n => (JsonNode)JsonValue.Create(n)!).ToArray());
        }

        // Elements of every array sample are pooled into one items schema. Arrays that are always
        // empty give items {}.
        var items = samples.OfType<JsonArray>().SelectMany(a => a).ToList();
        if (samples.Any(s => s is JsonArray))
            schema["items"] = items.Count == 0 ? new JsonObject() : Infer(items);

        return schema;
    }

    private static string TypeOf(JsonNode? node) => node switch
    {
        null => "null",
        JsonObject => "object",
        JsonArray => "array",
        JsonValue value => value.GetValueKind() switch
        {
            JsonValueKind.String => "string",
            JsonValueKind.True or JsonValueKind.False => "boolean",
            JsonValueKind.Number => value.TryGetValue<long>(out _) ? "integer" : "number",
            _ => "null"
        },
        _ => "null"
    };
}
