using System;
using System.IO;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>Uploaded preview artifacts without exposing a SAS or connection string to callers.</summary>
public record PortalPreviewUploadResult(string IndexBlobPath, DateTime ExpiresAt);

/// <summary>Preview blob body plus the content type to echo back to the response.</summary>
public record PreviewBlobDownload(Stream Content, string ContentType);

/// <summary>Active Portal blob body plus the content type to echo back to the edge.</summary>
public record PortalBlobDownload(Stream Content, string ContentType);

/// <summary>
/// Outcome of a conditional Portal blob read. A production Portal blob that has never been
/// materialized is a normal first-render case, so callers fall back to the bundled `.docs-site`
/// content rather than treat it as an error.
/// </summary>
public abstract record PortalBlobResult
{
    /// <summary>Blob exists and its current ETag differs from the caller's `If-None-Match`.</summary>
    public sealed record Content(Stream Body, string ContentType, string ETag) : PortalBlobResult;

    /// <summary>Blob exists but its current ETag matches the caller's `If-None-Match`.</summary>
    public sealed record NotModified(string ETag) : PortalBlobResult;

    /// <summary>Blob has never been materialized; callers fall back to the bundled content.</summary>
    public sealed record NotFound : PortalBlobResult;
}

/// <summary>A documentation image resolved out of the file-based blob store.</summary>
public record DocImageBlob(string FileName, byte[] Content);

/// <summary>
/// The resolved public URL for a project's built Portal content, with enough project context to
/// resolve a workspace-relative URL against it.
/// </summary>
public record PortalUrlInfo(string PublicUrl, string FallbackUrl, string OrgSlug, string ProjectSlug)
{
    /// <summary>Prefers the verified public domain; otherwise the weblite staging fallback.</summary>
    public string BaseUrl => PublicUrl ?? FallbackUrl;

    /// <summary>Joins a workspace-relative URL onto the base. Absolute URLs pass through unchanged.</summary>
    public string? ToAbsolute(string? url)
    {
        // Null, empty or whitespace-only input yields null rather than the bare base URL.
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
        return BaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }
}
