namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Hardens mock serving against cookie-setting response headers and executable content types.
/// </summary>
public static class MockResponseSanitizer
{
    // Headers mock responses must never carry back to a client.
    private static readonly HashSet<string> DisallowedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Set-Cookie", "Set-Cookie2"
    };

    /// <summary>
    /// Null or blank names are rejected. Surrounding spaces are trimmed and case is ignored, so "
    /// set-cookie " is blocked.
    /// </summary>
    public static bool IsHeaderAllowed(string? name)
        => !string.IsNullOrWhiteSpace(name) && !DisallowedHeaders.Contains(name.Trim());

    public static bool IsExecutableContentType(string? contentType)
    {
        // Missing or blank content types are never treated as executable.
        if (string.IsNullOrWhiteSpace(contentType))
            return false;

        // Strip parameters (e.g. "; charset=utf-8") before comparing the media type.
        var media = contentType;
        // Only the part before the first ';' is compared, so "TEXT/HTML ; charset=utf-8" still
        // matches.
        var semi = media.IndexOf(';');
        if (semi >= 0)
            media = media.Substring(0, semi);
        media = media.Trim();

        return media.Equals("text/html", StringComparison.OrdinalIgnoreCase)
            || media.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase)
            || media.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);
    }
}
