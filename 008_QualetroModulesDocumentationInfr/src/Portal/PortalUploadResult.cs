namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Result of a release upload operation, including path structure and size metrics.
/// </summary>
/// <param name="BasePath">Storage path prefix, e.g. "project/releases/v2.0.1+abc123f"</param>
/// <param name="TotalSizeBytes">Total combined size of all uploaded release files</param>
public record PortalUploadResult(
    string BasePath,
    long TotalSizeBytes);
