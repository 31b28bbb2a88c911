namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// A single binary asset (image, PDF, favicon) extracted from the VFS for upload to blob storage.
/// </summary>
/// <param name="RelativePath">Path relative to the version output root, e.g. "assets/img/logo.png".</param>
/// <param name="Content">Raw file bytes from VFS.</param>
/// <param name="ContentType">HTTP Content-Type, e.g. "image/png", "application/pdf".</param>
public record RenderedAssetFile(
    string RelativePath,
    byte[] Content,
    string ContentType);
