using Qualetro.Modules.Projects.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// URL resolution for test request steps. Postman collections usually address requests with
/// a <c>{{baseUrl}}</c> placeholder, but that variable is an <i>environment</i> convention, not
/// one QualeTro pins down — documentation-imported collections reference automatically created
/// server variables instead (e.g. <c>{{serverUrl}}/users</c>). Both the browser test editor and
/// the cast resolve these the same way, so an imported collection behaves identically everywhere.
/// </summary>
public static class RequestUrlResolver
{
    /// <summary>
    /// Prefixes a path-only URL such as <c>{{baseUrl}}/users</c> with the environment's
    /// <c>baseUrl</c> variable, producing an absolute URL the system HTTP client can send.
    /// Any other URL — already absolute, or without a <c>{{baseUrl}}</c> placeholder to attach
    /// onto — is returned unchanged.
    /// </summary>
    public static string ResolveAgainstBaseUrl(string url, IReadOnlyList<EnvironmentVariableDto> envVariables)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;

        // Already absolute — nothing to resolve. ("{{baseUrl}}" itself is not a valid URI
        // scheme, so it never reaches this branch as a false positive.)
        if (IsAbsoluteHttp(url)) return url;

        // The first "baseUrl" key wins regardless of case; a value that is blank, not absolute, or
        // not http/https leaves the URL untouched.
        var baseUrl = envVariables.FirstOrDefault(v => v.Key.Equals("baseUrl", StringComparison.OrdinalIgnoreCase))?.Value;
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            return url;

        // Ensure the base path ends in '/' so appending a relative request URL behaves
        // predictably instead of replacing the last path segment of the base URL.
        if (!baseUri.AbsolutePath.EndsWith('/'))
            baseUri = new UriBuilder(baseUri) { Path = baseUri.AbsolutePath + "/" }.Uri;

        var relative = url.StartsWith("{{baseUrl}}", StringComparison.OrdinalIgnoreCase) ? url["{{baseUrl}}".Length..] : url;
        return new Uri(baseUri, relative.TrimStart('/')).ToString();
    }

    /// <summary>
    /// Splices an environment's <b>base path</b> (spec-78) into a step's request URL — the wire
    /// presentation of a request whose definition (a Postman item imported without the environment
    /// prefix) has no host in it. The definition stays neutral; each environment records where its
    /// server really lives, and every runner (desktop client, cast, manual run) applies the same
    /// prefix here so they can never disagree in different environments.
    ///
    /// A <c>{{placeholder}}</c> request URL keeps its shape — the placeholder IS the path prefix —
    /// so the path goes in right after it; when the URL ALREADY spells the base path out (the old
    /// import prepended it into the URL) the prefix is applied once, never twice.
    /// </summary>
    public static string ApplyBasePath(string url, string basePath)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(basePath)) return url;

        // Collapses slashes and whitespace to a single leading slash: " api/v1/ " becomes
        // "/api/v1".
        var normalizedBase = "/" + basePath.Trim().Trim('/');
        if (normalizedBase.Length == 1) return url; // a missing/"/" base path adds nothing

        // A {{basePath}} request URL gets its base path at run time, whether server-side or
        // imported into the desktop client, so the base path already rides along there:
        // splicing it in here would apply it twice.
        if (url.Contains("{{basePath}}", StringComparison.OrdinalIgnoreCase)) return url;

        // Checked before the absolute test because a placeholder URL never parses as an absolute
        // http URI.
        if (url.StartsWith("{{baseUrl}}", StringComparison.OrdinalIgnoreCase))
        {
            var prefix = url[.."{{baseUrl}}".Length];
            var rest = url["{{baseUrl}}".Length..];
            // "{{baseUrl}}/users" with base "/api" becomes "{{baseUrl}}/api/users";
            // "{{baseUrl}}/api/users" stays as is, so the prefix is never doubled.
            return PathStartsWithSegment(rest, normalizedBase) ? url : prefix + CombinePath(normalizedBase, rest);
        }

        // An absolute URL already names its server and path, so no base path is added.
        if (IsAbsoluteHttp(url)) return url;

        // "users" with base "/api" becomes "/api/users"; "/api?x=1" is left unchanged.
        return PathStartsWithSegment(url, normalizedBase) ? url : CombinePath(normalizedBase, url);
    }

    public static bool IsAbsoluteHttp(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Exactly one slash is kept between base and rest; an empty rest yields just the base.
    /// </summary>
    private static string CombinePath(string normalizedBase, string rest) =>
        rest switch
        {
            null or { Length: 0 } => normalizedBase,
            ['/', ..] => normalizedBase + rest,
            _ => normalizedBase + "/" + rest,
        };

    private static bool PathStartsWithSegment(string path, string normalizedBase)
    {
        var p = path.StartsWith('/') ? path : "/" + path;
        // Matches whole segments only: "/apiv2" does not count as starting with "/api", while
        // "/api", "/api/x", "/api?q" and "/api#f" do.
        return p.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase)
               && (p.Length == normalizedBase.Length || p[normalizedBase.Length] is '/' or '?' or '#');
    }
}
