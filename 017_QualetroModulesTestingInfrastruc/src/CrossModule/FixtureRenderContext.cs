using System.Text.Json.Nodes;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.CrossModule;

/// <summary>
/// Per-HttpClient-call adapter. Exposes the suite's fixtures
/// as a placeholder-resolution context for the HTTP client
/// without forcing the HTTP module to know the fixture model.
///
/// Lifetime is per-call — not registered in DI; constructed at the call site
/// using the suite-scoped <see cref="FixtureCache"/>.
/// </summary>
internal sealed class FixtureRenderContext : IFixtureRenderContext
{
    /// <summary>
    /// Suite-scoped cache shared by every context built for that suite.
    /// </summary>
    private readonly FixtureCache _cache;
    private readonly IFixturePathParser _pathParser;
    private readonly IFixturePipeEngine _pipeEngine;

    public FixtureRenderContext(
        FixtureCache cache,
        IFixturePathParser pathParser,
        IFixturePipeEngine pipeEngine)
    {
        _cache = cache;
        _pathParser = pathParser;
        _pipeEngine = pipeEngine;
    }

    /// <summary>
    /// Copies names into a new list on each read, so callers get a snapshot.
    /// </summary>
    public IReadOnlyCollection<string> FixtureNames => _cache.Names.ToList();

    /// <summary>
    /// Returns null for blank input, for a null resolved node and for a pipe failure; other
    /// exceptions propagate.
    /// </summary>
    public string? Resolve(string placeholderBody)
    {
        if (string.IsNullOrWhiteSpace(placeholderBody)) return null;

        // Split off pipe expression at the first '|'.
        var pipeIdx = placeholderBody.IndexOf('|');
        // Splits at the first '|' only, so "user.name | upper | trim" gives path "user.name" and
        // pipe "upper | trim".
        var pathExpr = (pipeIdx < 0 ? placeholderBody : placeholderBody[..pipeIdx]).Trim();
        var pipeExpr = pipeIdx < 0 ? null : placeholderBody[(pipeIdx + 1)..].Trim();

        try
        {
            var parsed = _pathParser.Parse(pathExpr);
            var node = _cache.ResolvePath(parsed.FixtureName, parsed.Segments);
            // A pipe part that is only whitespace is skipped and the raw value returned.
            if (!string.IsNullOrWhiteSpace(pipeExpr))
            {
                node = _pipeEngine.Apply(node, pipeExpr);
            }
            return NodeToString(node);
        }
        catch (FixturePipeException)
        {
            return null;
        }
    }

    private static string? NodeToString(JsonNode? node)
    {
        if (node is null) return null;
        // String values come back unquoted; numbers and booleans use JSON text, so 5 becomes "5".
        if (node is JsonValue value) return value.TryGetValue<string>(out var s) ? s : value.ToJsonString();
        // Objects and arrays are returned as their JSON text.
        return node.ToJsonString();
    }
}
