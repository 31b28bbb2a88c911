using System.Text.Json.Nodes;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// In-memory cache of materialised fixture roots. Keys are case-insensitive
/// (names like <c>$var</c> are stored without the <c>$</c> prefix; callers
/// strip it before Set/GetRoot).
/// </summary>
public sealed class FixtureCache
{
    private readonly Dictionary<string, JsonNode?> _fixtures;

    public FixtureCache()
    {
        _fixtures = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
    }

    public FixtureCache(IEnumerable<KeyValuePair<string, JsonNode?>> initial)
    {
        _fixtures = new Dictionary<string, JsonNode?>(initial, StringComparer.OrdinalIgnoreCase);
    }

    public IEnumerable<string> Names => _fixtures.Keys;

    public void Set(string name, JsonNode? content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _fixtures[name] = content;
    }

    public void Remove(string name) => _fixtures.Remove(name);

    public JsonNode? GetRoot(string name)
        => _fixtures.TryGetValue(name, out var node) ? node : null;

    /// <summary>
    /// Traverses the fixture's JSON tree following the parser's segments.
    /// Returns null if any step doesn't match (missing key, index out of
    /// range, type mismatch). Never throws on body shape — the caller
    /// decides whether to substitute null or fail.
    ///
    /// Filter and wildcard segments are supported. Filter predicates only
    /// support property-vs-literal comparison, e.g.
    /// <c>$.users[?(@.email == 'admin@example.com')]</c>.
    /// </summary>
    public JsonNode? ResolvePath(string name, IReadOnlyList<FixturePathSegment> segments)
    {
        if (!_fixtures.TryGetValue(name, out var fixture))
            return null;

        JsonNode? current = fixture;
        foreach (var segment in segments)
        {
            // A null from an earlier step ends the walk, so later segments never see a null node.
            if (current is null)
                return null;

            // After a wildcard or filter, current is an array, so a following Property yields null
            // and only Index or another wildcard/filter can continue.
            current = ApplySegment(current, segment);
        }

        return current;
    }

    /// <summary>
    /// Segment types not listed fall through to null rather than throwing.
    /// </summary>
    private static JsonNode? ApplySegment(JsonNode node, FixturePathSegment segment) => segment switch
    {
        FixturePathSegment.Property property => node is JsonObject obj
            && obj.TryGetPropertyValue(property.Name, out var child) ? child : null,

        FixturePathSegment.Index index => node is JsonArray arr
            && index.Value >= 0 && index.Value < arr.Count ? arr[index.Value] : null,

        FixturePathSegment.Wildcard => ExpandWildcard(node),

        FixturePathSegment.Filter filter => ApplyFilter(node, filter),

        _ => null,
    };

    /// <summary>
    /// Wildcard yields all children of an array or all values of an
    /// object, as a fresh JsonArray holding copies of the children.
    /// A null if the input isn't a container.
    /// </summary>
    private static JsonNode? ExpandWildcard(JsonNode node)
        => node switch
        {
            JsonArray arr => CloneArray(arr),
            JsonObject obj => new JsonArray(obj.Select(kvp => kvp.Value?.DeepClone()).ToArray()),
            _ => null,
        };

    /// <summary>
    /// Returns an empty array, not null, when nothing matches; null only when the node is not an
    /// array or object.
    /// </summary>
    private static JsonNode? ApplyFilter(JsonNode node, FixturePathSegment.Filter filter)
    {
        // Filter against arrays (typical case) or object values; predicate
        // is <field> == <literal> or <field> != <literal>. Comparison is
        // string-stringified to keep parity across JSON number/string/bool
        // representations.
        var candidates = node switch
        {
            JsonArray arr => arr.AsEnumerable(),
            JsonObject obj => obj.Select(kvp => kvp.Value),
            _ => null,
        };

        if (candidates is null) return null;

        var matches = new JsonArray();
        foreach (var candidate in candidates)
        {
            // Non-object elements such as strings or numbers are skipped for both operators.
            if (candidate is not JsonObject co) continue;
            if (!co.TryGetPropertyValue(filter.Field, out var fieldValue) || fieldValue is null)
            {
                // A missing or JSON-null field counts as "not equal", so != keeps it while ==
                // drops it.
                if (filter.Operator == FilterOperator.NotEquals) matches.Add(co.DeepClone());
                continue;
            }

            // ToString on a string node gives its raw text, so the literal 'abc' matches "abc";
            // numbers and booleans compare by their JSON text, e.g. 1.0 does not equal 1.
            var equal = string.Equals(fieldValue.ToString(), filter.Literal, StringComparison.Ordinal);
            if ((filter.Operator == FilterOperator.Equals && equal)
                || (filter.Operator == FilterOperator.NotEquals && !equal))
            {
                // Matches are deep-cloned, since a node can have only one parent and the fixture
                // tree must stay intact.
                matches.Add(co.DeepClone());
            }
        }

        return matches;
    }

    private static JsonArray CloneArray(JsonArray arr)
    {
        var clone = new JsonArray();
        foreach (var item in arr)
            clone.Add(item?.DeepClone());
        return clone;
    }

    /// <summary>
    /// Stores a captured body for a fixture, replacing any existing value.
    /// </summary>
    public void MergeCapture(string name, JsonNode body)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(body);
        // Unlike Set, a null body is rejected, so captures always leave a non-null root.
        _fixtures[name] = body;
    }
}
