using System.Text.Json;
using System.Text.RegularExpressions;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Modules.Testing.Contracts;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Replaces the {{...}} variables of a response template from the request, the faker, the rule's
/// state and the fixtures. A token that fills a whole JSON string and renders as a bare JSON token
/// (<see cref="IFakerService.RendersAsUnquotedJson"/>) loses its quotes. A variable that cannot be
/// resolved is left in the output as written.
/// </summary>
public sealed class ResponseProcessor : IResponseProcessor
{
    /// <summary>
    /// The opening quote is optional, and the closing quote is captured only after an opening one.
    /// E.g. "{{random.int}}" captures both, "{{x}}-suffix" only the opening one, and id-{{x}}
    /// neither. Braces cannot nest inside an expression, and matching is capped at one second.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"(?<q>"")?\{\{\s*(?<expr>[^{}]+?)\s*\}\}(?(q)(?<qe>"")?)",
        RegexOptions.Compiled, TimeSpan.FromSeconds(1));

    private readonly IFakerService _faker;

    public ResponseProcessor(IFakerService faker)
    {
        _faker = faker;
    }

    public string ProcessTemplate(string template, RequestContext context) =>
        Render(template, context, null, null);

    public string ProcessTemplate(string template, RequestContext context, IFixtureRenderContext fixtures) =>
        Render(template, context, null, fixtures);

    public string ProcessTemplateWithState(string template, RequestContext requestContext, StateContext stateContext) =>
        Render(template, requestContext, stateContext, null);

    public string ProcessTemplateWithState(
        string template,
        RequestContext requestContext,
        StateContext stateContext,
        IFixtureRenderContext fixtures) =>
        Render(template, requestContext, stateContext, fixtures);

    private string Render(string template, RequestContext context, StateContext? state, IFixtureRenderContext? fixtures)
    {
        if (string.IsNullOrEmpty(template))
            return template;

        var settings = new FakerSettings(context.FakerLocale, context.TimeFormat, context.TimeZone);
        // A fixture key is bound to one value per render; a repeat of the same key falls back to
        // the faker.
        var usedFixtureKeys = new HashSet<string>(StringComparer.Ordinal);

        return TokenPattern.Replace(template, match =>
        {
            var expr = match.Groups["expr"].Value;
            var quotedWhole = match.Groups["q"].Success && match.Groups["qe"].Success;
            var value = Resolve(expr, context, state, fixtures, settings, usedFixtureKeys, out var bare);
            if (value is null)
                return match.Value;

            if (quotedWhole)
                return bare ? value : JsonSerializer.Serialize(value);

            // Inside a larger string the value is escaped as JSON string content.
            var leading = match.Groups["q"].Success ? "\"" : string.Empty;
            var trailing = match.Groups["qe"].Success ? "\"" : string.Empty;
            // A template starting with { or [ gets JSON-escaped content: Serialize adds quotes
            // that [1..^1] strips. Other templates get the raw value.
            return leading + (IsJsonBody(template) ? JsonSerializer.Serialize(value)[1..^1] : value) + trailing;
        });
    }

    private string? Resolve(
        string expr,
        RequestContext context,
        StateContext? state,
        IFixtureRenderContext? fixtures,
        FakerSettings settings,
        HashSet<string> usedFixtureKeys,
        out bool bare)
    {
        bare = false;
        // Only the first dot splits: "faker.name.first" gives root "faker" and rest "name.first".
        var dot = expr.IndexOf('.');
        var root = dot < 0 ? expr : expr[..dot];
        var rest = dot < 0 ? string.Empty : expr[(dot + 1)..];

        switch (root)
        {
            case "faker":
                if (!_faker.IsKnownType(rest))
                    return null;
                bare = _faker.RendersAsUnquotedJson(rest);
                return _faker.Generate(rest, settings);

            case "random":
                bare = rest is "int" or "integer" or "number" or "boolean" or "bool";
                return rest switch
                {
                    "uuid" or "guid" => Guid.NewGuid().ToString(),
                    "int" or "integer" or "number" => Random.Shared.Next(0, 1001).ToString(),
                    "boolean" or "bool" => Random.Shared.Next(2) == 0 ? "false" : "true",
                    _ => _faker.IsKnownType(rest) ? _faker.Generate(rest, settings) : null
                };

            case "request":
                // Field names match case-insensitively, and a missing body renders as an empty
                // string.
                return rest.ToLowerInvariant() switch
                {
                    "method" => context.Method,
                    "path" => context.Path,
                    "body" => context.Body ?? string.Empty,
                    _ => null
                };

            case "pathParams":
                return Lookup(context.PathParameters, rest);

            case "queryParams":
                return Lookup(context.QueryParameters, rest);

            case "headers":
                return Lookup(context.Headers, rest);

            case "requestBody":
                return ReadJsonPath(context.Body, rest, out bare);

            case "state":
                return state is not null && state.Values.TryGetValue(rest, out var stateValue) ? stateValue : null;

            case "fixture":
                // The key is marked used before resolving. A repeat of it in the same render, or
                // any fixture token without a fixture context, therefore stays as written.
                if (fixtures is null || !usedFixtureKeys.Add(rest))
                    return null;
                return fixtures.Resolve(rest);

            default:
                return null;
        }
    }

    private static string? Lookup(Dictionary<string, string> values, string key)
    {
        if (values.TryGetValue(key, out var value))
            return value;
        // Falls back to a case-insensitive match. With keys differing only in case, the first in
        // enumeration order wins. A default pair has a null Key.
        var match = values.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
        return match.Key is null ? null : match.Value;
    }

    /// <summary>
    /// Reads a dotted path ("user.address.city", "items.0.id") from the request's JSON body.
    /// Numbers, booleans, objects and arrays come back as JSON text and render bare.
    /// </summary>
    private static string? ReadJsonPath(string? body, string path, out bool bare)
    {
        bare = false;
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var current = doc.RootElement;
            if (path.Length > 0)
            {
                // Numeric segments index arrays. An out-of-range index, a missing property or a
                // step into a scalar gives null. An empty path returns the whole body.
                foreach (var segment in path.Split('.'))
                {
                    if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(segment, out var child))
                        current = child;
                    else if (current.ValueKind == JsonValueKind.Array && int.TryParse(segment, out var index)
                             && index >= 0 && index < current.GetArrayLength())
                        current = current[index];
                    else
                        return null;
                }
            }

            if (current.ValueKind == JsonValueKind.String)
                return current.GetString();
            bare = true;
            return current.GetRawText();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsJsonBody(string template)
    {
        var trimmed = template.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }
}
