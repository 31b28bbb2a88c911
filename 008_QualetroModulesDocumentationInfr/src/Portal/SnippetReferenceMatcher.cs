using System.Text.RegularExpressions;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Matches template references to a snippet: {{snippet:Name}} or {{snippet:Name args}}.
/// </summary>
public static class SnippetReferenceMatcher
{
    public static Regex ReferenceRegex(string snippetName)
    {
        // Escaping makes regex metacharacters in the name match literally.
        var escaped = Regex.Escape(snippetName);
        // Arguments must follow whitespace, so "{{snippet:Foo}}" does not match a reference to
        // "Fo". The argument text cannot contain "}".
        return new Regex(
            @"\{\{snippet:" + escaped + @"(\s[^}]*)?\}\}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// This prefix has no boundary after the name, so it also matches longer names sharing the
    /// prefix.
    /// </summary>
    public static string ReferencePrefix(string snippetName)
        => "{{snippet:" + snippetName;
}
