using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.CrossModule;

/// <summary>
/// Pure (no I/O) matcher that determines which spec-derived endpoints are
/// "traversed" by at least one imported Postman test case.
///
/// Algorithm:
///   1. Build set of distinct operations from endpoints:
///      key = METHOD + " /" + NormalizeSegments(FullPath)
///   2. A test case linked to an endpoint marks that endpoint's op-key as traversed.
///   3. For every unlinked test case that has a non-null RawUrl, extract its request-path
///      segments and look for a suffix-match against each known endpoint:
///      - an endpoint matches when its method matches (case-insensitive) AND
///        (endpointSegments.Length &lt;= requestSegments.Length) AND
///        every aligned endpoint-segment is either a {wildcard} or exactly equal;
///      - the op-keys of the longest matching endpoints are marked as traversed
///        (counted once even if multiple TCs hit the same endpoint).
/// </summary>
public static class TestCoverageMatcher
{
    private const string Wildcard = "{*}";

    /// <summary>
    /// Computes coverage counts.
    /// </summary>
    /// <param name="endpoints">Distinct endpoints discovered from the spec; full path relative to API root.</param>
    /// <param name="testCases">Discovered test cases; raw URL may be null for scripted-only TCs.</param>
    /// <returns>(total, traversed) where total = distinct op-keys, traversed = op-keys hit by at least one TC.</returns>
    public static (int Total, int Traversed) Compute(
        IReadOnlyList<EndpointPathDto> endpoints,
        IReadOnlyList<TestCaseForDiscoveryDto> testCases)
    {
        // With no endpoints the result is (0, 0) even when test cases exist.
        if (endpoints.Count == 0)
            return (0, 0);

        var ops = new List<EndpointOp>(endpoints.Count);
        var endpointIdToOpKey = new Dictionary<long, string>();
        var totalKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var ep in endpoints)
        {
            // Method and path are both lower-cased here and for requests, so the ordinal
            // comparisons below act case-insensitively; a null method becomes "" and only matches
            // requests with a null or empty method.
            var method = (ep.Method ?? string.Empty).ToLowerInvariant();
            var segments = NormalizeSegments(ep.FullPath);
            var opKey = BuildOpKey(method, segments);

            totalKeys.Add(opKey);
            // Endpoints sharing method and normalized path collapse to one op key, so Total can be
            // less than endpoints.Count; a repeated EndpointId keeps the last key.
            endpointIdToOpKey[ep.EndpointId] = opKey;
            ops.Add(new EndpointOp(opKey, method, segments));
        }

        var traversed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var tc in testCases)
        {
            // Fast path: FK already linked at import time.
            // Legacy TCs imported before FK linkage may have RawUrl but no FK,
            // so we fall through to URL matching only when FK is missing.
            if (tc.LinkedEndpointId is { } linkedId)
            {
                // A link to an endpoint id absent from the given endpoints adds nothing, and URL
                // matching is still skipped for that test case.
                if (endpointIdToOpKey.TryGetValue(linkedId, out var linkedOpKey))
                    traversed.Add(linkedOpKey);
                continue;
            }

            // Slow path: match the request URL against the known endpoints,
            // keeping only the longest suffix matches.
            var requestSegs = ExtractRequestPathSegments(tc.RawUrl);
            if (requestSegs == null)
                continue;

            var requestMethod = (tc.Method ?? string.Empty).ToLowerInvariant();

            var bestLen = -1;
            var bestKeys = new List<string>();
            foreach (var op in ops)
            {
                if (!string.Equals(op.Method, requestMethod, StringComparison.Ordinal))
                    continue;
                if (!IsSuffixMatch(requestSegs, op.Segments))
                    continue;

                // Only the longest matching endpoints count: "/v1/users/{id}" against "get
                // /users/{*}" (2 segments) and "get /{*}" (1 segment) marks only the 2-segment op.
                // Ties of equal length are all marked.
                if (op.Segments.Length > bestLen)
                {
                    bestLen = op.Segments.Length;
                    bestKeys.Clear();
                    bestKeys.Add(op.OpKey);
                }
                else if (op.Segments.Length == bestLen)
                {
                    bestKeys.Add(op.OpKey);
                }
            }

            foreach (var key in bestKeys)
                traversed.Add(key);
        }

        // Traversed never exceeds Total, since every key added to traversed comes from an
        // endpoint's op key.
        return (totalKeys.Count, traversed.Count);
    }

    /// <summary>
    /// Builds the canonical operation key used for deduplication.
    /// Format: "METHOD /segments" where METHOD is lowercase and segments are
    /// lowercase with wildcard replaced by "{*}".
    /// </summary>
    private static string BuildOpKey(string method, string[] segments)
    {
        return method + " /" + string.Join('/', segments);
    }

    /// <summary>
    /// Splits a path into non-empty segments and replaces every {paramName} (a
    /// segment that starts with '{') with the literal token "{*}".
    /// Lower-cases each non-wildcard segment for case-insensitive comparison.
    /// </summary>
    private static string[] NormalizeSegments(string path)
    {
        var span = path;

        // Strip query-string and fragment if present (defensive — paths should not contain them).
        var queryIdx = span.IndexOfAny(['?', '#']);
        if (queryIdx >= 0)
            span = span[..queryIdx];

        // Empty parts are dropped, so "/a//b/" and "a/b" both yield ["a","b"].
        var parts = span.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new string[parts.Length];

        for (var i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            // Any segment starting with '{' becomes {*}, including the first part of a request's
            // "{{id}}" variable.
            result[i] = p.StartsWith('{') ? Wildcard : p.ToLowerInvariant();
        }

        return result;
    }

    /// <summary>
    /// Extracts the request's path segments from a raw URL string.
    /// Handles three forms (in order):
    ///   1. Absolute URL  — becomes an Uri; use Uri.AbsolutePath which already
    ///      strips host, port, and query string.
    ///   2. {{baseUrl}}-prefixed — strip the {{variable}} prefix, remainder is the path.
    ///   3. Relative path — split directly.
    /// Returns null if the input is null, empty or whitespace.
    /// </summary>
    private static string[]? ExtractRequestPathSegments(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
            return null;

        var trimmed = rawUrl.Trim();

        // Requiring a host keeps strings like "/users" or "{{baseUrl}}/x" out of this branch on
        // platforms where such text may parse as an absolute URI.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && !string.IsNullOrEmpty(uri.Host))
        {
            return NormalizeSegments(uri.AbsolutePath);
        }

        if (trimmed.StartsWith("{{", StringComparison.Ordinal))
        {
            var closeIdx = trimmed.IndexOf("}}", StringComparison.Ordinal);
            if (closeIdx >= 0)
            {
                // Only the first leading {{...}} block is removed; "{{baseUrl}}/users/1" leaves
                // "/users/1". An unclosed "{{" is left in place and becomes an ordinary segment.
                trimmed = trimmed[(closeIdx + 2)..];
            }
        }

        return NormalizeSegments(trimmed);
    }

    /// <summary>
    /// Suffix match: the last N request segments align respectively with every endpoint
    /// segment, where {*} matches any single segment. Prefix segments beyond the aligned
    /// suffix are intentionally ignored (supports {{baseUrl}}/api/v/{version}/... without
    /// requiring the prefix to match positionally).
    /// </summary>
    private static bool IsSuffixMatch(string[] requestSegs, string[] endpointSegs)
    {
        // A root endpoint with no segments matches only a request that also has none, otherwise it
        // would suffix-match every request.
        if (endpointSegs.Length == 0)
            return requestSegs.Length == 0;
        if (endpointSegs.Length > requestSegs.Length)
            return false;

        var start = requestSegs.Length - endpointSegs.Length;
        for (var i = 0; i < endpointSegs.Length; i++)
        {
            // A request segment that is itself a {...} placeholder is also normalized to {*}, so
            // wildcards match from either side; e.g. request "users/{{id}}" matches endpoint
            // "users/{id}" and also "users/42".
            if (!SegmentsMatch(requestSegs[start + i], endpointSegs[i]))
                return false;
        }
        return true;
    }

    private static bool SegmentsMatch(string a, string b) =>
        a == Wildcard || b == Wildcard || string.Equals(a, b, StringComparison.Ordinal);

    private readonly record struct EndpointOp(string OpKey, string Method, string[] Segments);
}
