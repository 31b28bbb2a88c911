/*
 * Turns a fixture reference string into a fixture name plus a list of typed segments that
 * FixtureCache later walks. Parse reads the leading name, then loops over '.' properties and
 * '[...]' groups, and hands each group to ParseBracket, which picks wildcard, filter or integer
 * index and passes filter bodies to ParseFilter. Each helper returns the index just past what it
 * consumed, so the loop resumes there. Any other character between segments aborts with a
 * FixturePipeException.
 */
using System.Globalization;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Parses fixture reference paths such as <c>name.path</c>,
/// <c>name[0].id</c>, <c>name[*].id</c>, <c>name[?(@.email == 'x')]</c>.
///
/// Grammar (informal):
///   root: name ('.' identifier | '[' index ']' | '[' '*' ']' | '[' '?' '(' predicate ')' ']')*
///   predicate: '@.' identifier (('==' | '!=') literal)
///   literal: '\'' .* '\'' | '"' .* '"' | json literal
///
/// The result is an immutable list of typed segments so traversal is a
/// switch, not a string re-parse on each call.
/// </summary>
public sealed partial class FixturePathParser : IFixturePathParser
{
    public ParsedFixturePath Parse(string expression)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expression);

        var i = 0;
        // Surrounding whitespace is dropped first, so every index below, including the position in
        // the unexpected-character message, counts within the trimmed text, while the messages
        // quote the original expression.
        var trimmed = expression.Trim();

        // The path must begin with a fixture name made of letters, digits
        // or '_'; anything else is rejected.
        var fixtureNameEnd = FindNameEnd(trimmed, i);
        if (fixtureNameEnd == i)
            throw new FixturePipeException($"Fixture path '{expression}' does not start with a fixture name.");

        // Example: 'users[0].email' gives fixture name 'users' and leaves i at 5, where the loop
        // reads Index(0) and then Property("email").
        var fixtureName = trimmed[..fixtureNameEnd];
        i = fixtureNameEnd;

        var segments = new List<FixturePathSegment>();
        // An expression that is only a name yields an empty segment list, which FixtureCache
        // resolves to the fixture root.
        while (i < trimmed.Length)
        {
            var c = trimmed[i];
            if (c == '.')
            {
                i++;
                var propEnd = FindNameEnd(trimmed, i);
                // A dot followed by the end or by a non-name character, as in 'users.' or
                // 'users..id', is rejected here.
                if (propEnd == i)
                    throw new FixturePipeException($"Fixture path '{expression}' has an empty property after '.'.");

                segments.Add(new FixturePathSegment.Property(trimmed[i..propEnd]));
                i = propEnd;
                continue;
            }

            if (c == '[')
            {
                i = ParseBracket(trimmed, i, segments, expression);
                continue;
            }

            throw new FixturePipeException($"Unexpected character '{c}' at position {i} in fixture path '{expression}'.");
        }

        return new ParsedFixturePath(fixtureName, segments);
    }

    /// <summary>
    /// Returns start itself when the first character is not a letter, digit or '_', which callers
    /// treat as an empty name.
    /// </summary>
    private static int FindNameEnd(string s, int start)
    {
        var i = start;
        while (i < s.Length)
        {
            var ch = s[i];
            if (!(char.IsLetterOrDigit(ch) || ch == '_'))
                break;
            i++;
        }
        return i;
    }

    private static int ParseBracket(string s, int start, List<FixturePathSegment> segments, string expression)
    {
        // The first ']' after the opening bracket closes the group, and the text between is tested
        // as a wildcard, then a filter, then an integer.
        var close = s.IndexOf(']', start);
        if (close < 0)
            throw new FixturePipeException($"Unterminated '[' in fixture path '{expression}'.");

        var inner = s[(start + 1)..close];
        var trimmed = inner.Trim();

        if (trimmed == "*")
        {
            segments.Add(new FixturePathSegment.Wildcard());
        }
        else if (trimmed.StartsWith("?(") && trimmed.EndsWith(")"))
        {
            // `?(@.email == 'admin@example.com')` → Filter
            segments.Add(ParseFilter(trimmed[2..^1], expression));
        }
        else if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
        {
            // NumberStyles.Integer accepts a sign, so '[-1]' becomes Index(-1), which FixtureCache
            // resolves to null rather than counting from the end.
            segments.Add(new FixturePathSegment.Index(idx));
        }
        else
        {
            throw new FixturePipeException($"Unsupported bracket expression '[{inner}]' in fixture path '{expression}'.");
        }

        return close + 1;
    }

    private static FixturePathSegment.Filter ParseFilter(string body, string expression)
    {
        var work = body.Trim();
        if (!work.StartsWith("@."))
            throw new FixturePipeException($"Filter expression in '{expression}' must start with '@.'. Got '{work}'.");

        work = work[2..];

        FilterOperator op;
        int opSize;

        var eqIdx = work.IndexOf("==", StringComparison.Ordinal);
        var neqIdx = work.IndexOf("!=", StringComparison.Ordinal);

        // Whichever operator appears first wins. Example: for '@.a != b==c', work is 'a != b==c',
        // neqIdx 2 precedes eqIdx 6, so the field is 'a' and the literal is 'b==c'.
        if (neqIdx >= 0 && (eqIdx < 0 || neqIdx < eqIdx))
        {
            op = FilterOperator.NotEquals;
            opSize = 2;
        }
        else if (eqIdx >= 0)
        {
            op = FilterOperator.Equals;
            opSize = 2;
        }
        else
        {
            throw new FixturePipeException($"Filter in '{expression}' must use '==' or '!='. Got '{body}'.");
        }

        var opIndex = op == FilterOperator.Equals ? eqIdx : neqIdx;
        var field = work[..opIndex].Trim();
        var literal = work[(opIndex + opSize)..].Trim();

        if (field.Length == 0)
            throw new FixturePipeException($"Filter in '{expression}' is missing a field name.");
        if (literal.Length == 0)
            throw new FixturePipeException($"Filter in '{expression}' is missing a value.");

        // Strip optional single or double quotes from a string literal so
        // the comparison is string-vs-string regardless of styling.
        if ((literal.StartsWith('\'') && literal.EndsWith('\'')) ||
            (literal.StartsWith('\"') && literal.EndsWith('\"')))
        {
            // A quoted 'admin' becomes admin, while unquoted literals such as 42 or true stay as
            // written, since FixtureCache compares against the node's string form.
            literal = literal[1..^1];
        }

        return new FixturePathSegment.Filter(field, op, literal);
    }
}
