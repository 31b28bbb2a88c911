using System.Text.RegularExpressions;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

/// <summary>
/// One parsed "field eq value" filter.
/// </summary>
public record ScimFilter(ScimFilterField Field, string Value);

public class ScimInvalidFilterException : Exception
{
    public ScimInvalidFilterException(string message) : base(message) { }
}

public class ScimFilterParser : IScimFilterParser
{
    /// <summary>
    /// The field group is lazy and may contain brackets, dots, quotes and spaces, so a path like
    /// emails[type eq "work"].value is captured whole; the value must open and close with the same
    /// quote character, which may appear inside the value only when escaped with a backslash.
    /// </summary>
    private static readonly Regex EqRegex = new(
        @"^\s*(?<field>[A-Za-z][A-Za-z0-9_.\[\]='""\s]*?)\s+eq\s+(?<quote>['""])(?<value>(?:\\.|(?!\k<quote>)[^\\])*)\k<quote>\s*$",
        RegexOptions.Compiled);

    public ScimFilter? Parse(string? filter)
    {
        // Null, empty or blank filters mean no filter and return null rather than throwing.
        if (string.IsNullOrWhiteSpace(filter)) return null;

        var match = EqRegex.Match(filter);
        if (!match.Success)
            throw new ScimInvalidFilterException(
                $"Unsupported or malformed filter '{filter}'. Only 'eq' comparisons on userName, email, externalId, displayName are supported.");

        var rawField = match.Groups["field"].Value.Trim();
        var value = match.Groups["value"].Value;

        var field = ResolveField(rawField);
        return new ScimFilter(field, value);
    }

    private static ScimFilterField ResolveField(string rawField)
    {
        var lower = rawField.ToLowerInvariant();
        if (lower == "username") return ScimFilterField.UserName;
        // Any field starting with "emails", including bracketed sub-paths, resolves to Email.
        if (lower == "email" || lower == "emails" || lower.StartsWith("emails")) return ScimFilterField.Email;
        if (lower == "externalid") return ScimFilterField.ExternalId;
        if (lower == "displayname") return ScimFilterField.DisplayName;
        throw new ScimInvalidFilterException($"Unsupported filter field '{rawField}'. Supported fields: userName, email, externalId, displayName.");
    }
}
