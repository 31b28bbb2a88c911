/*
 * Transforms a JSON node through a chain of named stages separated by '|', where each stage
 * receives the previous stage's output. Apply splits the chain, and ApplyOne reads each stage as
 * "name" or "name:argument" and dispatches it to one transform. Most transforms first pass their
 * input through CoerceToArray, which builds a new array of deep clones and normalises objects,
 * scalars and null into array form. Unknown stage names and missing or malformed arguments raise
 * FixturePipeException. The jsonPath stage hands its filter to FixturePathParser.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Pure-function engine applied after extraction (REQUIRED for stdlib cases).
/// No I/O, no statics that change runtime state — the same input + chain
/// always yields the same output (modulo <c>random</c>). Unknown pipes throw instead of
/// silently falling back to <c>toJson</c>, which would mask typos.
/// </summary>
public sealed class FixturePipeEngine : IFixturePipeEngine
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Preserve caller-side property casing — the cases authored their JSON with
        // whatever casing the downstream API expects, so the engine must not touch it.
        PropertyNamingPolicy = null,
    };

    public JsonNode Apply(JsonNode input, string pipeChain)
    {
        // A null, empty or whitespace chain returns the caller's own instance rather than a copy.
        if (string.IsNullOrWhiteSpace(pipeChain))
        {
            return input;
        }

        var current = input;
        // Stages run left to right, so "where:role=admin | pluck:email | first" filters, then
        // projects the emails, then takes the first one.
        foreach (var stage in SplitPipes(pipeChain))
        {
            current = ApplyOne(current, stage);
        }
        return current;
    }

    /// <summary>
    /// Because empty entries are removed and entries are trimmed, " a || b " yields ["a", "b"], and
    /// stray separators are not errors.
    /// </summary>
    private static IEnumerable<string> SplitPipes(string chain)
    {
        // A single '|' separates stages. '|' inside quoted JSON Path filter values is a
        // future-extension hazard; for v1 we keep the parser deliberately simple.
        return chain.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static JsonNode ApplyOne(JsonNode input, string expression)
    {
        // Only the first colon splits name from argument, so "where:time=10:30" gives the name
        // "where" and the argument "time=10:30".
        var colon = expression.IndexOf(':');
        var name = colon < 0 ? expression : expression[..colon].Trim();
        var arg = colon < 0 ? null : expression[(colon + 1)..].Trim();

        // Names match case-sensitively, and stages that take no argument ignore one if it is
        // given, so "count:x" behaves like "count".
        return name switch
        {
            "toJson" => ToJsonString(input),
            "toJsonArray" => ToJsonArrayString(input),
            "count" => Count(input),
            "first" => First(input),
            "last" => Last(input),
            "random" => Random(input),
            "pluck" => Pluck(input, arg),
            "where" => Where(input, arg),
            "jsonPath" => JsonPath(input, arg),
            _ => throw new FixturePipeException($"Unknown fixture pipe '{name}'."),
        };
    }

    /// <summary>
    /// A null left by an earlier first, last or random stage serialises to an empty string here.
    /// </summary>
    private static JsonNode ToJsonString(JsonNode? input)
        => JsonValue.Create(input?.ToJsonString(JsonOptions) ?? string.Empty)!;

    /// <summary>
    /// Because of CoerceToArray, an object is emitted as an array of its property values and a
    /// scalar as a one-element array.
    /// </summary>
    private static JsonNode ToJsonArrayString(JsonNode input)
        => JsonValue.Create(CoerceToArray(input).ToJsonString(JsonOptions))!;

    /// <summary>
    /// An array gives its element count, an object its property count, null gives 0, and any scalar
    /// gives 1.
    /// </summary>
    private static JsonNode Count(JsonNode? input) => input switch
    {
        JsonArray a => JsonValue.Create(a.Count)!,
        JsonObject o => JsonValue.Create(o.Count)!,
        null => JsonValue.Create(0)!,
        _ => JsonValue.Create(1)!,
    };

    private static JsonNode? First(JsonNode? input)
    {
        var arr = CoerceToArray(input);
        // An empty array returns null, which then flows into the next stage as its input.
        return arr.Count == 0 ? null : arr[0]?.DeepClone();
    }

    private static JsonNode? Last(JsonNode? input)
    {
        var arr = CoerceToArray(input);
        return arr.Count == 0 ? null : arr[^1]?.DeepClone();
    }

    private static JsonNode? Random(JsonNode? input)
    {
        var arr = CoerceToArray(input);
        if (arr.Count == 0)
        {
            return null;
        }
        // The upper bound is exclusive, so idx falls in 0..Count-1, and results differ between
        // runs.
        var idx = System.Random.Shared.Next(0, arr.Count);
        return arr[idx]?.DeepClone();
    }

    private static JsonNode Pluck(JsonNode? input, string? field)
    {
        if (string.IsNullOrWhiteSpace(field))
        {
            throw new FixturePipeException("Pipe 'pluck' requires a field name (e.g. 'pluck:email').");
        }
        var arr = CoerceToArray(input);
        var output = new JsonArray();
        foreach (var item in arr)
        {
            // Non-object items, missing fields and JSON null values are skipped, so the output can
            // be shorter than the input.
            if (item is JsonObject obj && obj.TryGetPropertyValue(field, out var v) && v is not null)
            {
                output.Add(v.DeepClone());
            }
        }
        return output;
    }

    private static JsonNode Where(JsonNode? input, string? predicate)
    {
        if (string.IsNullOrWhiteSpace(predicate))
        {
            throw new FixturePipeException("Pipe 'where' requires an expression (e.g. 'where:role=admin').");
        }
        // The split happens at the first '=', so "a=b=c" compares field "a" against the literal
        // "b=c".
        var eq = predicate.IndexOf('=');
        if (eq < 0)
        {
            throw new FixturePipeException(
                $"Pipe 'where' expression '{predicate}' must be '<field>=<value>'.");
        }
        var field = predicate[..eq].Trim();
        var literal = predicate[(eq + 1)..].Trim();
        var arr = CoerceToArray(input);
        var output = new JsonArray();
        foreach (var item in arr)
        {
            if (item is JsonObject obj && obj.TryGetPropertyValue(field, out var v) && v is not null)
            {
                // Values are compared by their ToString text: a string value gives its raw text
                // and a number its digits, so "age=30" matches both 30 and "30".
                if (string.Equals(v.ToString(), literal, StringComparison.Ordinal))
                {
                    output.Add(obj.DeepClone());
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Tiny subset of JSON Path — <c>$[?(@.field=='value')]</c> for v1. Anything more
    /// elaborate is rejected.
    /// </summary>
    private static JsonNode JsonPath(JsonNode? input, string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new FixturePipeException("Pipe 'jsonPath' requires an expression.");
        }
        var stripped = expression.Trim();
        // The leading "$" is optional, and whitespace after it is dropped.
        if (stripped.StartsWith("$"))
        {
            stripped = stripped[1..].TrimStart();
        }
        if (!stripped.StartsWith("[?(") || !stripped.EndsWith(")]"))
        {
            throw new FixturePipeException(
                $"Pipe 'jsonPath' only supports filter expressions like $[?(@.field=='value')]. Got '{expression}'.");
        }

        // Removing "[?(" and ")]" turns "[?(@.role=='admin')]" into "@.role=='admin'".
        var innerWithAt = stripped[3..^2];

        // The filter is wrapped again behind a placeholder name so the parser sees a path, and it
        // is accepted only when it yields exactly one Filter segment.
        var parsed = new FixturePathParser().Parse($"__jp__[?(" + innerWithAt + ")]");
        if (parsed.Segments.Count != 1 || parsed.Segments[0] is not FixturePathSegment.Filter filter)
        {
            throw new FixturePipeException($"Pipe 'jsonPath' could not parse '{expression}'.");
        }

        var arr = CoerceToArray(input);
        var output = new JsonArray();
        foreach (var item in arr)
        {
            if (item is not JsonObject obj)
            {
                continue;
            }
            // A missing or null property counts as "not equal", so it passes a != filter and fails
            // an == filter.
            if (!obj.TryGetPropertyValue(filter.Field, out var prop) || prop is null)
            {
                if (filter.Operator == FilterOperator.NotEquals)
                {
                    output.Add(obj.DeepClone());
                }
                continue;
            }
            var matches = string.Equals(prop.ToString(), filter.Literal, StringComparison.Ordinal);
            if ((filter.Operator == FilterOperator.Equals && matches) ||
                (filter.Operator == FilterOperator.NotEquals && !matches))
            {
                output.Add(obj.DeepClone());
            }
        }
        return output;
    }

    /// <summary>
    /// Every branch returns a new array of clones, since a JsonNode that already has a parent
    /// cannot be added to another array; object property names are discarded.
    /// </summary>
    private static JsonArray CoerceToArray(JsonNode? input) => input switch
    {
        JsonArray a => CloneArray(a),
        JsonObject o => new JsonArray(o.Select(kvp => kvp.Value?.DeepClone()).ToArray()),
        null => new JsonArray(),
        _ => new JsonArray(input.DeepClone()),
    };

    private static JsonArray CloneArray(JsonArray arr)
    {
        var clone = new JsonArray();
        foreach (var item in arr)
        {
            // Null elements are kept as null entries, so indices and counts match the source
            // array.
            clone.Add(item?.DeepClone());
        }
        return clone;
    }
}
