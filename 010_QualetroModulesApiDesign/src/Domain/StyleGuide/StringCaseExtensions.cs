/*
 * Checks and converts identifier casing using source-generated regular expressions. Every Is*
 * check returns false for null or empty input, otherwise it requires a whole-string match.
 * ToCamelCase and ToPascalCase split the input into words with Tokenize and rejoin them.
 * ToKebabCase inserts hyphens directly, so it alone also separates acronym runs. ToLowercase just
 * strips separators.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

internal static partial class StringCaseExtensions
{
    public static bool IsKebabCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return KebabCaseRegex().IsMatch(value);
    }

    public static bool IsCamelCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return CamelCaseRegex().IsMatch(value);
    }

    public static bool IsPascalCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return PascalCaseRegex().IsMatch(value);
    }

    public static bool IsUpperSnakeCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return UpperSnakeCaseRegex().IsMatch(value);
    }

    public static bool IsTrainCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return TrainCaseRegex().IsMatch(value);
    }

    public static bool IsLowercase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return LowercaseRegex().IsMatch(value);
    }

    public static string ToKebabCase(this string value)
    {
        // Null or empty input is returned unchanged, not converted.
        if (string.IsNullOrEmpty(value)) return value;

        // Handle camelCase boundaries: insert hyphen between a lowercase and an uppercase
        var result = LowerToUpperBoundaryRegex().Replace(value, "$1-$2");

        // Handle acronym boundaries: insert hyphen between an acronym run and the word that follows
        result = AcronymBoundaryRegex().Replace(result, "$1-$2");

        // Replace spaces and underscores with hyphens
        result = WhitespaceOrUnderscoreRegex().Replace(result, "-");

        // For example, "HTTPServerName" becomes "HTTPServer-Name" after the first pass, then
        // "HTTP-Server-Name", then "http-server-name".
        return result.ToLowerInvariant();
    }

    public static string ToCamelCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        var tokens = Tokenize(value);
        // Input made only of separators, such as "__", leaves no tokens and gives an empty string.
        if (tokens.Count == 0) return string.Empty;

        // Capitalize lowercases the tail of each word, so "userID" splits into "user" and "ID" and
        // becomes "userId".
        var sb = new StringBuilder(tokens[0].ToLowerInvariant());
        for (var i = 1; i < tokens.Count; i++)
        {
            sb.Append(Capitalize(tokens[i]));
        }

        return sb.ToString();
    }

    public static string ToPascalCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        // For example, "get_user" tokenizes to "get" and "user" and becomes "GetUser".
        var tokens = Tokenize(value);
        if (tokens.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        foreach (var token in tokens)
        {
            sb.Append(Capitalize(token));
        }

        return sb.ToString();
    }

    public static string ToLowercase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        // Camel boundaries are not split first, so "userName" and "user-name" both become
        // "username".
        return SeparatorRegex().Replace(value, string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Acronym runs stay in one token here, so "HTTPServer" is treated as a single word.
    /// </summary>
    private static List<string> Tokenize(string value)
    {
        // Split on camelCase boundaries first
        var firstPass = LowerToUpperBoundaryRegex().Replace(value, "$1 $2");

        // Then split on non-alphanumeric separators
        return SeparatorRegex().Split(firstPass)
            .Where(t => t.Length > 0)
            .ToList();
    }

    private static string Capitalize(string token)
    {
        // Tokenize drops empty tokens, so every token reaching this method has at least one
        // character.
        return char.ToUpperInvariant(token[0]) + token[1..].ToLowerInvariant();
    }

    /// <summary>
    /// Must start with a lowercase letter, with single hyphens between lowercase-and-digit
    /// segments. "user-2fa" matches, while "user--id" and "-user" do not.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9]*(-[a-z0-9]+)*$")]
    private static partial Regex KebabCaseRegex();

    /// <summary>
    /// Any run of capitals is allowed after the first letter, so both "users" and "userID" match.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-zA-Z0-9]*$")]
    private static partial Regex CamelCaseRegex();

    [GeneratedRegex(@"^[A-Z][a-zA-Z0-9]*$")]
    private static partial Regex PascalCaseRegex();

    [GeneratedRegex(@"^[A-Z][A-Z0-9]*(_[A-Z0-9]+)*$")]
    private static partial Regex UpperSnakeCaseRegex();

    /// <summary>
    /// Each hyphen-separated word has exactly one leading capital. "Content-Type" matches, but
    /// "X-API-Key" does not.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][a-z0-9]*(-[A-Z][a-z0-9]*)*$")]
    private static partial Regex TrainCaseRegex();

    /// <summary>
    /// Letters and digits only; any separator fails the match.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+$")]
    private static partial Regex LowercaseRegex();

    /// <summary>
    /// Used both by ToKebabCase and by Tokenize. For example, in "userId" it matches "rI".
    /// </summary>
    [GeneratedRegex(@"([a-z0-9])([A-Z])")]
    private static partial Regex LowerToUpperBoundaryRegex();

    /// <summary>
    /// Splits the last capital off an acronym run when a lowercase letter follows it, as in
    /// "HTTPServer" to "HTTP-Server".
    /// </summary>
    [GeneratedRegex(@"([A-Z]+)([A-Z][a-z])")]
    private static partial Regex AcronymBoundaryRegex();

    [GeneratedRegex(@"[\s_]+")]
    private static partial Regex WhitespaceOrUnderscoreRegex();

    /// <summary>
    /// Unlike WhitespaceOrUnderscoreRegex, this one also treats hyphens as separators.
    /// </summary>
    [GeneratedRegex(@"[\s_-]+")]
    private static partial Regex SeparatorRegex();
}
