using System.Text.RegularExpressions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.ValueObjects;

/// <summary>
/// Path normalization and duplicate detection. Pure - no persistence. Per NF-DATASTORE-PATH-BASED-DUPLICATE-01
/// and FR-ENDPOINT-04: matching normalizes both sides, parameter names are ignored.
/// </summary>
public static partial class EndpointPathTemplate
{
    /// <summary>
    /// Matches one placeholder segment; braces cannot span a slash, so "/a/{id}/b/{x}" becomes
    /// "/a/{}/b/{}", never one merged match.
    /// </summary>
    [GeneratedRegex(@"\{[^}/]*\}")]
    private static partial Regex ParameterPattern();

    [GeneratedRegex(@"/{2,}")]
    private static partial Regex DuplicateSlashPattern();

    /// <summary>Normalizes a path: ensures a leading slash, collapses duplicate slashes, drops a trailing slash, and replaces every parameter placeholder with <c>{}</c> (parameter names are ignored for matching).</summary>
    public static string Normalize(string path)
    {
        var normalized = path.Trim();
        if (normalized.Length == 0)
        {
            return "/";
        }

        if (!normalized.StartsWith('/'))
        {
            normalized = "/" + normalized;
        }

        normalized = DuplicateSlashPattern().Replace(normalized, "/");

        // Runs after slash collapsing, so "/users//" is already "/users/" and loses its one
        // trailing slash here.
        if (normalized.Length > 1 && normalized.EndsWith('/'))
        {
            normalized = normalized.TrimEnd('/');
            if (normalized.Length == 0)
            {
                return "/";
            }
        }

        // Placeholders are replaced last, so "/Users/{userId}/" and "Users/{id}" both yield
        // "/Users/{}"; literal segments keep their case.
        return ParameterPattern().Replace(normalized, "{}");
    }

    /// <summary>Returns the duplicate-detection key for a method/path pair: method + normalized path.</summary>
    public static string DuplicateKey(HttpMethodType method, string path) => method.ToString().ToUpperInvariant() + " " + Normalize(path);
}
