using System.Text.RegularExpressions;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Single source of truth for the per-endpoint filename base.
///
/// Mapping: METHOD + PATH → lowercase method, dash, path with {braces} removed,
/// lowercased and every run of non-alphanumeric characters collapsed to a single dash.
/// Examples: POST /contracts/{id}/submit → post-contracts-id-submit.
/// </summary>
public static partial class EndpointSortKeys
{
    public static string ForEndpoint(string method, string path)
    {
        // Braces are stripped first so "{id}" keeps its name as "id" instead of turning into
        // dashes.
        var slug = PathParamBracesRegex().Replace(path, "$1");   // {id} → id
        slug = NonAlphanumericRegex().Replace(slug, "-");         // / . _ space → -
        // Dash runs are collapsed and edge dashes trimmed, e.g. "/users//{id}/" → "users-id".
        // Because non-ASCII letters also become dashes, two different paths can map to the same
        // name.
        slug = DashRunsRegex().Replace(slug, "-").Trim('-').ToLowerInvariant();
        // The method is lowercased separately; a root path "/" gives a trailing dash, e.g. "get-".
        return method.ToLowerInvariant() + "-" + slug;
    }

    [GeneratedRegex(@"\{([^}]+)\}")]
    private static partial Regex PathParamBracesRegex();

    [GeneratedRegex(@"[^a-zA-Z0-9]")]
    private static partial Regex NonAlphanumericRegex();

    [GeneratedRegex(@"-+")]
    private static partial Regex DashRunsRegex();
}
