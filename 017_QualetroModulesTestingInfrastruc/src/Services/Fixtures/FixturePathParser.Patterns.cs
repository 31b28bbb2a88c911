/*
 * Turns fixture reference strings into a fixture name plus a list of property and index steps.
 * TryParse accepts only a whole $(Fixtures.name...) expression. It walks the dotted tail with two
 * anchored patterns, one taking a key and one taking a bracketed index, until the text is used up.
 * TryParseRelativePath walks a bare path the same way, adds a key-with-index form, and passes $(
 * expressions on to TryParse. Both return null when some part of the text fits no pattern.
 */
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Parses the $(path) expression syntax into a structured form for resolution.
/// </summary>
public sealed partial class FixturePathParser
{
    /// <summary>
    /// The fixture name must start with a letter. Whitespace is allowed inside and around the
    /// parentheses, and the optional tail may hold only letters, digits, underscores, hyphens, dots
    /// and brackets.
    /// </summary>
    [GeneratedRegex(@"^\s*\$\(\s*Fixtures\.(?<name>[A-Za-z][A-Za-z0-9_\-]*)\s*(?:\.(?<segments>[A-Za-z0-9_\-.\[\]]+))?\s*\)\s*$")]
    private static partial Regex FixturePattern();

    [GeneratedRegex(@"^(?<key>[A-Za-z0-9_\-]+)(?<rest>.*)$")]
    private static partial Regex SegmentPattern();

    /// <summary>
    /// This pattern allows a minus sign, so [-1] parses to index -1. KeyedIndexPattern below
    /// accepts only non-negative indexes and must match the whole remaining text.
    /// </summary>
    [GeneratedRegex(@"^\[(?<idx>-?\d+)\](?<rest>.*)$")]
    private static partial Regex IndexPattern();

    [GeneratedRegex(@"^(?<key>[A-Za-z0-9_\-]+)\[(?<idx>\d+)\]$")]
    private static partial Regex KeyedIndexPattern();

    /// <summary>
    /// Parses an expression value. Returns null if the value is NOT a fixture reference
    /// (so the caller can pass it through unchanged).
    /// </summary>
    public ParsedFixturePath? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var match = FixturePattern().Match(value.Trim());
        if (!match.Success) return null;

        var name = match.Groups["name"].Value;
        var rawPath = match.Groups["segments"].Success ? match.Groups["segments"].Value : null;

        if (string.IsNullOrWhiteSpace(rawPath))
            return new ParsedFixturePath(name, []);

        var segments = new List<FixturePathSegment>();
        var rest = rawPath;

        // Each pass removes one segment from the front of rest, plus one dot after it. For
        // example, 'weather.forecast[0].date' yields Property weather, Property forecast, Index 0,
        // Property date.
        while (!string.IsNullOrEmpty(rest))
        {
            // Property / array key first.
            var segMatch = SegmentPattern().Match(rest);
            if (segMatch.Success)
            {
                segments.Add(new FixturePathSegment.Property(segMatch.Groups["key"].Value));
                rest = segMatch.Groups["rest"].Value;
                if (rest.StartsWith(".")) rest = rest[1..];
                continue;
            }

            var idxMatch = IndexPattern().Match(rest);
            if (idxMatch.Success)
            {
                // An index that does not fit an int fails TryParse, so no segment is added for it,
                // but parsing carries on with the rest.
                if (int.TryParse(idxMatch.Groups["idx"].Value, out var idx))
                    segments.Add(new FixturePathSegment.Index(idx));
                rest = idxMatch.Groups["rest"].Value;
                if (rest.StartsWith(".")) rest = rest[1..];
                continue;
            }

            // Unparseable tail — give up and return what we have so callers can error consistently.
            return null;
        }

        return new ParsedFixturePath(name, segments);
    }

    /// <summary>
    /// Convenience: parses a path segment expressed like "weather.forecast" or
    /// "list[0].field" or "list[-1]" into FixturePathSegments. Useful as an
    /// expression helper in test scripts (e.g. `Fixtures.Get("city", "weather.forecast[0].date")`).
    /// </summary>
    public IReadOnlyList<FixturePathSegment>? TryParseRelativePath(string? path)
    {
        // Empty or blank input yields an empty list rather than null, so only text that fits no
        // pattern returns null here.
        if (string.IsNullOrWhiteSpace(path)) return [];

        var trimmed = path.Trim();
        if (trimmed.StartsWith("$("))
        {
            var parsed = TryParse(trimmed);
            return parsed?.Segments;
        }

        var segments = new List<FixturePathSegment>();
        var rest = trimmed;

        while (!string.IsNullOrEmpty(rest))
        {
            // This matches only when the remaining text is exactly key[n], so a match ends the
            // loop. 'list[0].field' fails here and is split up by the next two patterns instead.
            var keyedMatch = KeyedIndexPattern().Match(rest);
            if (keyedMatch.Success)
            {
                segments.Add(new FixturePathSegment.Property(keyedMatch.Groups["key"].Value));
                if (int.TryParse(keyedMatch.Groups["idx"].Value, out var eidx))
                    segments.Add(new FixturePathSegment.Index(eidx));
                rest = "";
                continue;
            }

            var segMatch = SegmentPattern().Match(rest);
            if (segMatch.Success)
            {
                segments.Add(new FixturePathSegment.Property(segMatch.Groups["key"].Value));
                rest = segMatch.Groups["rest"].Value;
                if (rest.StartsWith(".")) rest = rest[1..];
                continue;
            }

            var idxMatch = IndexPattern().Match(rest);
            if (idxMatch.Success)
            {
                if (int.TryParse(idxMatch.Groups["idx"].Value, out var idx))
                    segments.Add(new FixturePathSegment.Index(idx));
                rest = idxMatch.Groups["rest"].Value;
                if (rest.StartsWith(".")) rest = rest[1..];
                continue;
            }

            return null;
        }

        return segments;
    }
}

public sealed record ParsedFixturePath(
    string FixtureName,
    IReadOnlyList<FixturePathSegment> Segments);
