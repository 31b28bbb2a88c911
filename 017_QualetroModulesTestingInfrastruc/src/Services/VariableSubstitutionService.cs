/*
 * Replaces `{{...}}` placeholders in request templates and headers in two passes: fixture
 * references are resolved through the path parser, the fixture cache and the pipe engine, and the
 * result then goes through the variable pass. That pass tries dynamic `$` values first, then
 * `data.*` row values, then environment variables, with runtime variables overriding them.
 * Placeholders that cannot be resolved stay in the text, and their names are collected
 * case-insensitively. An optional consumed-variables dictionary records each value used, masking
 * secrets and shortening long values. The shorter overloads all forward to the six-parameter
 * methods, passing null for the sources they lack.
 */
using System.Text.RegularExpressions;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public partial class VariableSubstitutionService : IVariableSubstitutionService
{
    /// <summary>
    /// Written into the consumed record in place of any secret environment value, so the real
    /// secret never reaches that record.
    /// </summary>
    private const string MaskedSecretValue = "••••••";
    /// <summary>
    /// Non-secret values longer than this are cut and get an ellipsis: a 250-character value is
    /// recorded as its first 200 characters plus "…", 201 characters in all.
    /// </summary>
    private const int MaxConsumedValueLength = 200;
    private readonly Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.IFixturePathParser _pathParser;
    private readonly Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.IFixturePipeEngine _pipeEngine;

    /// <summary>
    /// Matches only tight `{{name}}` with no inner whitespace; the name may start with `$`, then a
    /// letter or underscore, then letters, digits, underscores or dots, so `{{$uuid}}` and
    /// `{{data.email}}` match but `{{ name }}` does not.
    /// </summary>
    [GeneratedRegex(@"\{\{(\$?[a-zA-Z_][a-zA-Z0-9_.]*)\}\}", RegexOptions.Compiled)]
    private static partial Regex VariablePattern();

    /// <summary>
    /// Captures the inner expression of a `{{fixture.NAME...|pipe1|pipe2}}` placeholder.
    /// The path portion is parsed by <see cref="IFixturePathParser"/> and the pipe chain
    /// is applied by <see cref="IFixturePipeEngine"/>.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*fixture\.([^}]+?)\s*\}\}", RegexOptions.Compiled)]
    private static partial Regex FixturePattern();

    /// <summary>
    /// Builds the concrete parser and pipe engine itself, for callers that do not inject them.
    /// </summary>
    public VariableSubstitutionService()
        : this(
            new Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.FixturePathParser(),
            new Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.FixturePipeEngine())
    {
    }

    public VariableSubstitutionService(
        Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.IFixturePathParser pathParser,
        Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.IFixturePipeEngine pipeEngine)
    {
        _pathParser = pathParser;
        _pipeEngine = pipeEngine;
    }

    /// <summary>
    /// Resolves a dynamic variable (name starting with $) to its runtime value.
    /// Add new dynamic variables by extending the switch — no changes elsewhere needed.
    /// </summary>
    private static string? ResolveDynamicValue(string name) => name switch
    {
        "$timestamp" => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
        "$isoTimestamp" => DateTimeOffset.UtcNow.ToString("o"),
        "$uuid" => Guid.NewGuid().ToString(),
        "$randomInt" => Random.Shared.Next(0, 1000000).ToString(),
        "$randomEmail" => $"user{Random.Shared.Next(10000, 99999)}@example.com",
        _ => null
    };

    /// <summary>
    /// A null fixture cache makes the full method skip the fixture pass, and a null consumed
    /// dictionary makes it skip recording.
    /// </summary>
    public (string Result, List<string> UnresolvedVariables) Substitute(string template, IReadOnlyList<EnvironmentVariableDto> variables)
        => Substitute(template, variables, null, null, null);

    public (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> variables)
        => SubstituteHeaders(headers, variables, null, null, null);

    public (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables)
        => Substitute(template, envVariables, runtimeVariables, null, null);

    public (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables)
        => SubstituteHeaders(headers, envVariables, runtimeVariables, null, null);

    public (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables)
        => Substitute(template, envVariables, runtimeVariables, dataVariables, null);

    public (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables)
        => SubstituteHeaders(headers, envVariables, runtimeVariables, dataVariables, null);

    public (string Result, List<string> UnresolvedVariables) Substitute(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables,
        FixtureCache? fixtures,
        IDictionary<string, string>? consumedVariables = null)
    {
        // A null or empty template comes back as an empty string with no unresolved names, and
        // nothing is recorded as consumed.
        if (string.IsNullOrEmpty(template))
            return (template ?? string.Empty, new List<string>());

        // Shared by both passes, so a name is reported only once whatever its casing or the pass
        // that missed it.
        var unresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Fixture references are resolved first, then variable placeholders.
        // When `fixtures` is null the fixture pass is skipped.
        var afterFixtures = fixtures is null
            ? template
            : ResolveFixturePlaceholders(template, fixtures, unresolved);

        // Runs on the output of the fixture pass, so a fixture value that itself contains
        // `{{name}}` text is substituted here too.
        var result = ResolveVariablePlaceholders(afterFixtures, envVariables, runtimeVariables, dataVariables, unresolved, consumedVariables);

        return (result, unresolved.ToList());
    }

    public (Dictionary<string, string> Headers, List<string> UnresolvedVariables) SubstituteHeaders(
        IEnumerable<(string Key, string Value, bool IsSecret)> headers,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables,
        FixtureCache? fixtures,
        IDictionary<string, string>? consumedVariables = null)
    {
        // Keys compare case-insensitively, so two headers that resolve to the same name in
        // different casing leave only the later one.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var allUnresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, value, include) in headers)
        {
            // Entries whose third tuple element is false are left out of the result entirely and
            // are not substituted.
            if (!include) continue;

            // Header names are substituted as well as values, and the unresolved names from both
            // are merged into one list.
            var (resolvedKey, keyUnresolved) = Substitute(key, envVariables, runtimeVariables, dataVariables, fixtures, consumedVariables);
            foreach (var u in keyUnresolved)
                allUnresolved.Add(u);

            var (resolvedValue, valueUnresolved) = Substitute(value, envVariables, runtimeVariables, dataVariables, fixtures, consumedVariables);
            foreach (var u in valueUnresolved)
                allUnresolved.Add(u);

            result[resolvedKey] = resolvedValue;
        }

        return (result, allUnresolved.ToList());
    }

    private string ResolveFixturePlaceholders(
        string template,
        Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.FixtureCache fixtures,
        HashSet<string> unresolved)
    {
        // The path + pipe portion is parsed by `IFixturePathParser` + `IFixturePipeEngine`.
        // A FixturePipeException or a null result records the raw token as unresolved
        // and leaves the placeholder intact, the same as a missing `{{variable}}`.
        return FixturePattern().Replace(template, match =>
        {
            // Group 1 is everything after `fixture.` up to the closing braces, without trailing
            // whitespace, for example `users.0.name | upper`.
            var innerExpression = match.Groups[1].Value;
            // Split path from pipe chain (`|`) — the path-parser doesn't know about pipes.
            var (pathPart, pipeChain) = SplitPathAndPipes(innerExpression);

            // This trimmed text, such as `fixture.users.0.name | upper`, is the name reported when
            // resolution fails.
            var rawToken = "fixture." + innerExpression.Trim();
            try
            {
                // Only FixturePipeException is caught below; exceptions of other types from
                // parsing, path resolution or piping propagate out of Substitute.
                var parsed = _pathParser.Parse(pathPart);
                var selected = fixtures.ResolvePath(parsed.FixtureName, parsed.Segments);
                // A pipe chain that is empty after trimming, as in `users|`, is treated as having
                // no pipes, and the selected node is used as it is.
                var piped = string.IsNullOrWhiteSpace(pipeChain)
                    ? selected
                    : _pipeEngine.Apply(selected, pipeChain!);

                // Null here means that either the path or the pipe chain selected nothing; the
                // placeholder text is left in place.
                if (piped is null)
                {
                    unresolved.Add(rawToken);
                    return match.Value;
                }

                return JsonNodeToString(piped);
            }
            catch (FixturePipeException)
            {
                unresolved.Add(rawToken);
                return match.Value;
            }
        });
    }

    /// <summary>
    /// Only the first `|` splits the input; the rest goes to the pipe engine whole, so `users.0 |
    /// upper | trim` becomes (`users.0`, `upper | trim`).
    /// </summary>
    private static (string Path, string? Pipes) SplitPathAndPipes(string raw)
    {
        const char pipe = '|';
        var idx = raw.IndexOf(pipe);
        if (idx < 0) return (raw.Trim(), null);
        return (raw.Substring(0, idx).Trim(), raw.Substring(idx + 1).Trim());
    }

    private static string JsonNodeToString(System.Text.Json.Nodes.JsonNode node)
    {
        // String values are returned as their raw text. Everything else (numbers,
        // bools, arrays, objects) is written as JSON text so the shape passed
        // downstream is still valid JSON.
        if (node is System.Text.Json.Nodes.JsonValue v &&
            v.TryGetValue<string>(out var s))
        {
            // A string node such as "Ann" is inserted without quotes; a number 5 becomes `5`, and
            // an object becomes its JSON text, for example `{"a":1}`.
            return s;
        }
        return node.ToJsonString();
    }

    private static string ResolveVariablePlaceholders(
        string template,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IReadOnlyDictionary<string, string>? runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables,
        HashSet<string> unresolved,
        IDictionary<string, string>? consumedVariables)
    {
        // Rebuilt on every call; ToDictionary throws ArgumentException if two environment keys are
        // equal ignoring case.
        var variableLookup = envVariables.ToDictionary(
            v => v.Key,
            v => (Value: v.Value, IsSecret: v.IsSecret),
            StringComparer.OrdinalIgnoreCase);

        if (runtimeVariables is not null)
        {
            // Runtime values replace environment entries with the same name and are marked
            // non-secret, so they are recorded unmasked.
            foreach (var (key, value) in runtimeVariables)
                variableLookup[key] = (value, false);
        }

        return VariablePattern().Replace(template, match =>
        {
            var varName = match.Groups[1].Value;

            // An unknown `$` name is not rejected here; it falls through to the data and variable
            // lookups, so a runtime variable named `$foo` can still resolve.
            if (varName.StartsWith('$'))
            {
                var dynamicValue = ResolveDynamicValue(varName);
                if (dynamicValue is not null)
                {
                    RecordConsumed(consumedVariables, varName, dynamicValue, isSecret: false);
                    return dynamicValue;
                }
            }

            // The `data.` prefix check is case-sensitive; when dataVariables is null, such a name
            // falls through to the environment and runtime lookup instead.
            if (varName.StartsWith("data.", StringComparison.Ordinal) && dataVariables is not null)
            {
                // Strips the five-character `data.` prefix, so `data.email` looks up `email`.
                var dataKey = varName[5..];
                if (dataVariables.TryGetValue(dataKey, out var dataValue))
                {
                    RecordConsumed(consumedVariables, varName, dataValue, isSecret: false);
                    return dataValue;
                }

                // With a data row present, a missing key is reported at once, and the environment
                // and runtime variables are not consulted.
                unresolved.Add(varName);
                return match.Value;
            }

            if (variableLookup.TryGetValue(varName, out var info))
            {
                RecordConsumed(consumedVariables, varName, info.Value, info.IsSecret);
                return info.Value;
            }

            unresolved.Add(varName);
            return match.Value;
        });
    }

    private static void RecordConsumed(
        IDictionary<string, string>? consumedVariables,
        string name,
        string value,
        bool isSecret)
    {
        // The same name used again overwrites its earlier entry, so the last value resolved is the
        // one kept.
        if (consumedVariables is null) return;

        // Secret values are masked; long values are truncated.
        consumedVariables[name] = isSecret
            ? MaskedSecretValue
            : value.Length > MaxConsumedValueLength
                ? value[..MaxConsumedValueLength] + "…"
                : value;
    }
}
