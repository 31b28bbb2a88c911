using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.MockServer.Contracts.Dtos;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Extracts version information from an incoming mock request
/// using the service team's configured operational versioning strategy.
///
/// Extracts ACTUAL version, sanitizes the path (removing version segments),
/// and optionally cleans the query string (removing version parameters).
///
/// This allows routing to exact versions (v4.0.0, v4.0.1) while still
/// matching against Major.Minor rules (v4.0) for contract validation.
/// </summary>
public class VersionExtractionService : IVersionExtractionService
{
    /// <summary>
    /// Cache for compiled regex patterns to avoid repeated compilation.
    /// Key: cache prefix + pattern string, Value: compiled regex instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> RegexCache = new();

    /// <summary>
    /// Unknown strategy types yield an all-null result, meaning no version was found.
    /// </summary>
    public VersionExtractionResult ExtractVersion(HttpRequest request, string targetPath, VersioningStrategy strategy)
    {
        return strategy.StrategyType switch
        {
            VersioningStrategyType.UrlPath => ExtractFromUrlPath(targetPath, strategy.UrlPattern),
            VersioningStrategyType.Header => ExtractFromHeader(request, strategy.ParameterName),
            VersioningStrategyType.QueryParam => ExtractFromQueryParam(request, strategy.ParameterName),
            VersioningStrategyType.ContentNegotiation => ExtractFromContentNegotiation(request, strategy.UrlPattern),
            _ => new VersionExtractionResult(null, null, null)
        };
    }

    /// <summary>
    /// Extract version from URL path (e.g., /v4.0.1/users → version=4.0.1, sanitizedPath=/users).
    /// Extracts ACTUAL version (captured groups), then removes the leading version segment from path.
    /// </summary>
    private static VersionExtractionResult ExtractFromUrlPath(string targetPath, string? urlPattern)
    {
        if (string.IsNullOrWhiteSpace(urlPattern))
            return new VersionExtractionResult(null, null, null);

        var regex = GetOrCreateUrlPathRegex(urlPattern);
        var match = regex.Match(targetPath);

        if (!match.Success)
            return new VersionExtractionResult(null, null, null);

        // Extract ACTUAL version from captured groups (groups 1+, skip full match at group 0)
        var versionGroups = new List<string>();
        for (int i = 1; i < match.Groups.Count; i++)
        {
            if (match.Groups[i].Success)
                versionGroups.Add(match.Groups[i].Value);
        }

        if (versionGroups.Count == 0)
            return new VersionExtractionResult(null, null, null);

        // Captured groups are joined with dots, so a pattern "/v{major}.{minor}" matching
        // "/v4.0/users" gives "4.0".
        var actualVersion = string.Join(".", versionGroups);

        // Sanitize path: remove the entire matched version prefix
        // e.g., "/v4.0.1/users" → "/users"
        var sanitizedPath = targetPath.Substring(match.Length);

        // Keeps the sanitized path rooted: "/v4" leaves "" which becomes "/", and "/v4users"
        // leaves "users" which becomes "/users".
        if (string.IsNullOrEmpty(sanitizedPath))
            sanitizedPath = "/";
        else if (!sanitizedPath.StartsWith('/'))
            sanitizedPath = "/" + sanitizedPath;

        return new VersionExtractionResult(actualVersion, sanitizedPath, null);
    }

    /// <summary>
    /// Extract version from HTTP header (e.g., X-API-Version: 4.0.0 → version=4.0.0).
    /// </summary>
    private static VersionExtractionResult ExtractFromHeader(HttpRequest request, string? parameterName)
    {
        // Only the first value of a repeated header is used.
        var headerValue = request.Headers[parameterName!]
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(headerValue))
            return new VersionExtractionResult(null, null, null);

        return new VersionExtractionResult(headerValue.Trim(), null, null);
    }

    /// <summary>
    /// Extract version from query parameter (e.g., ?api-version=4.0.0 → version=4.0.0).
    /// Remove version parameter from query string before matching/forwarding.
    /// </summary>
    private static VersionExtractionResult ExtractFromQueryParam(HttpRequest request, string? parameterName)
    {
        var versionValue = request.Query[parameterName!]
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(versionValue))
            return new VersionExtractionResult(null, null, null);

        // Remove version parameter from query string
        // Build new query string without the version parameter
        var newQueryParams = new Dictionary<string, string>();
        // Parameter names are compared case-insensitively, so "API-VERSION" is also removed.
        // Multi-valued parameters are flattened to one comma-joined value.
        foreach (var kvp in request.Query)
        {
            if (!string.Equals(kvp.Key, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                newQueryParams[kvp.Key] = kvp.Value.ToString();
            }
        }

        // Null rather than "?" when the version was the only parameter; keys and values are
        // re-escaped.
        var sanitizedQueryString = newQueryParams.Count > 0
            ? "?" + string.Join("&", newQueryParams.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value ?? "")}"))
            : null;

        return new VersionExtractionResult(versionValue.Trim(), null, sanitizedQueryString);
    }

    /// <summary>
    /// Extract version from content negotiation (e.g., Accept: application/vnd.myapi.4.0+json → version=4.0).
    /// </summary>
    private static VersionExtractionResult ExtractFromContentNegotiation(HttpRequest request, string? urlPattern)
    {
        // Only the first Accept header value is examined.
        var acceptHeader = request.Headers.Accept.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(acceptHeader))
            return new VersionExtractionResult(null, null, null);

        // If a pattern is configured, try to extract version from the Accept header with it first
        if (!string.IsNullOrWhiteSpace(urlPattern))
        {
            var regex = GetOrCreateContentNegotiationRegex(urlPattern);
            var match = regex.Match(acceptHeader);
            if (match.Success)
            {
                var versionGroups = new List<string>();
                for (int i = 1; i < match.Groups.Count; i++)
                {
                    if (match.Groups[i].Success)
                        versionGroups.Add(match.Groups[i].Value);
                }

                if (versionGroups.Count > 0)
                    return new VersionExtractionResult(string.Join(".", versionGroups), null, null);
            }
        }

        // Fallback: try common Accept header version extraction
        // e.g., "application/json; version=4.0"
        var versionParamIndex = acceptHeader.IndexOf(';');
        if (versionParamIndex >= 0)
        {
            var params_ = acceptHeader[(versionParamIndex + 1)..];
            // Matches a version parameter after the first semicolon, e.g. "application/json;
            // version=4.0" gives "4.0".
            var versionMatch = GetOrCreateRegex(@"(?:^|;)\s*version\s*=\s*([^\s;,]+)", RegexOptions.IgnoreCase).Match(params_);
            if (versionMatch.Success)
            {
                return new VersionExtractionResult(versionMatch.Groups[1].Value.Trim(), null, null);
            }
        }

        return new VersionExtractionResult(null, null, null);
    }

    /// <summary>
    /// The pattern is escaped first so literal characters such as "." match exactly; the {major},
    /// {minor} and {patch} tokens capture digits and {version} captures letters, digits, dots and
    /// hyphens.
    /// </summary>
    private static Regex GetOrCreateUrlPathRegex(string pattern)
    {
        var cacheKey = $"urlpath:{pattern}";
        return RegexCache.GetOrAdd(cacheKey, _ =>
        {
            // Convert tokens to capture groups in the pattern itself
            var regexPattern = Regex.Escape(pattern);
            // Replace escaped tokens with capture groups
            regexPattern = regexPattern
                .Replace(@"\{major}", @"(\d+)")
                .Replace(@"\{minor}", @"(\d+)")
                .Replace(@"\{patch}", @"(\d+)")
                .Replace(@"\{version}", @"([\w.\-]+)");

            // Anchored at the start so only a leading version segment is matched and removed.
            return new Regex($@"^{regexPattern}", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        });
    }

    /// <summary>
    /// Unlike the URL form this is unanchored, so the version may appear anywhere in the Accept
    /// value; {spec} matches without capturing so it adds no version part.
    /// </summary>
    private static Regex GetOrCreateContentNegotiationRegex(string pattern)
    {
        var cacheKey = $"contentneg:{pattern}";
        return RegexCache.GetOrAdd(cacheKey, _ =>
        {
            // Replace {spec} with non-capturing pattern matching any format
            var regexPattern = Regex.Escape(pattern)
                .Replace(@"\{spec}", @"[\w.\-]+")
                .Replace(@"\{major}", @"(\d+)")
                .Replace(@"\{minor}", @"(\d+)")
                .Replace(@"\{patch}", @"(\d+)")
                .Replace(@"\{version}", @"([\w.\-]+)");

            return new Regex(regexPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        });
    }

    private static Regex GetOrCreateRegex(string pattern, RegexOptions options)
    {
        // The cache key prefix keeps identical pattern text built by different methods from
        // sharing one regex.
        var cacheKey = $"raw:{pattern}";
        return RegexCache.GetOrAdd(cacheKey, _ => new Regex(pattern, options | RegexOptions.Compiled));
    }
}
