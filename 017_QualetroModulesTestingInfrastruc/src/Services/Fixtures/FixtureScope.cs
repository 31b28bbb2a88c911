using System.Text.Json;
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Immutable fixture access rule.
///
/// Semantics (default-open):
///   - Include = null/empty → only Exclude applies (start with everything, subtract)
///   - Exclude can be null/empty → no subtractions
///   - Include + Exclude together → intersection
/// </summary>
public sealed record FixtureScope(
    string[]? Include,
    string[]? Exclude)
{
    public static readonly FixtureScope All = new(null, null);

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Blank input, a JSON "null", and malformed JSON all yield All. A bad stored scope therefore
    /// never restricts access.
    /// </summary>
    public static FixtureScope Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return All;

        try
        {
            var dto = JsonSerializer.Deserialize<ScopeDto>(json, SerializerOptions);
            if (dto is null) return All;

            // Empty lists become null. Entries are trimmed, blanks dropped and duplicates removed
            // regardless of case, so [" a ", "A", ""] becomes ["a"].
            return new FixtureScope(
                Include: dto.Include is { Length: > 0 } ? Normalize(dto.Include) : null,
                Exclude: dto.Exclude is { Length: > 0 } ? Normalize(dto.Exclude) : null);
        }
        catch (JsonException)
        {
            // Bad data is treated as unrestricted.
            return All;
        }
    }

    /// <summary>
    /// A scope with no rules serializes to null, and Parse maps null back to All.
    /// </summary>
    public string? Serialize()
    {
        if ((Include is null || Include.Length == 0) &&
            (Exclude is null || Exclude.Length == 0))
            return null;

        var dto = new ScopeDto(Include, Exclude);
        return JsonSerializer.Serialize(dto, SerializerOptions);
    }

    /// <summary>
    /// True if `name` is allowed by both include and exclude lists.
    /// </summary>
    public bool Allows(string name)
    {
        // A name must appear in Include when Include is non-empty, and must be absent from
        // Exclude. A name in both lists is therefore rejected. Matching ignores case, but the name
        // itself is not trimmed.
        if (Include is { Length: > 0 } && !Include.Contains(name, StringComparer.OrdinalIgnoreCase))
            return false;
        if (Exclude is { Length: > 0 } && Exclude.Contains(name, StringComparer.OrdinalIgnoreCase))
            return false;
        return true;
    }

    private static string[] Normalize(string[] input) =>
        input
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private sealed record ScopeDto(string[]? Include, string[]? Exclude);
}
