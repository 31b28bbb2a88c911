/*
 * Stores an uploaded image as one of a documentation's branding assets and records its relative
 * URL on that documentation. Handle resolves the project, loads the matching non-deleted
 * documentation and buffers the stream. It then checks the bytes against a size limit chosen by
 * asset kind, detects the format from the bytes themselves and sanitizes SVG content. Finally it
 * uploads to portal blob storage, sets the URL property matching the kind and saves. The stored
 * file name is built from the kind and the detected extension, so no client-supplied file name
 * reaches storage or the returned URL.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UploadBrandingAssetCommandHandler : ICommandHandler<UploadBrandingAssetCommand, UploadBrandingAssetResult>
{
    /// <summary>
    /// Per-kind limits in bytes: LogoDark and any kind without its own arm in the size switch fall
    /// back to MaxLogoSizeBytes, and both background kinds share MaxOgImageSizeBytes.
    /// </summary>
    private const long MaxLogoSizeBytes = 1_048_576; // 1MB
    private const long MaxFaviconSizeBytes = 256 * 1024; // 256KB
    private const long MaxOgImageSizeBytes = 5 * 1_048_576; // 5MB

    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;

    public UploadBrandingAssetCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
    }

    public async Task<UploadBrandingAssetResult> Handle(
        UploadBrandingAssetCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Filtering on ProjectId as well as PublicId means a documentation belonging to another
        // project, or a soft-deleted one, gets the same not-found error.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // The whole stream is buffered first because the size check, format detection and upload
        // all work on the byte array.
        using var memoryStream = new MemoryStream();
        await request.FileStream.CopyToAsync(memoryStream, cancellationToken);
        var fileBytes = memoryStream.ToArray();

        if (fileBytes.Length == 0)
            throw ValidationException.ForProperty("File", "Image file is empty.");

        // Validate size per kind
        var maxSize = request.Kind switch
        {
            BrandingAssetKind.Favicon => MaxFaviconSizeBytes,
            BrandingAssetKind.OgImage => MaxOgImageSizeBytes,
            BrandingAssetKind.BackgroundImage or BrandingAssetKind.BackgroundImageDark => MaxOgImageSizeBytes, // Background can be larger
            _ => MaxLogoSizeBytes
        };

        // The message divides by 1024 with integer division, so the limits read as 1024, 256 and
        // 5120 KB.
        if (fileBytes.Length > maxSize)
            throw ValidationException.ForProperty("File",
                $"Image exceeds the maximum allowed size of {maxSize / 1024} KB.");

        // Validate image via magic bytes (prevents faking content type via Content-Type header)
        var detectedFormat = ImageAssetValidation.DetectImageFormat(fileBytes);
        if (detectedFormat is null)
            throw ValidationException.ForProperty("File",
                "Unsupported image format. Allowed: PNG, JPEG, SVG, GIF, WebP, ICO.");

        // Sanitize SVG content to prevent stored XSS via embedded scripts
        if (detectedFormat.Value.Extension == "svg")
        {
            // Sanitizing replaces the bytes that get uploaded; the size check above applied to the
            // bytes as received.
            fileBytes = ImageAssetValidation.SanitizeSvg(fileBytes);
        }

        // Build filename based on kind
        var fileName = request.Kind.ToString().ToLowerInvariant() + "." + detectedFormat.Value.Extension;

        // The name depends only on kind and format: a Favicon detected as ICO becomes favicon.ico,
        // while the same kind uploaded as PNG becomes favicon.png.
        await _blobStorageService.UploadBrandingAssetAsync(
            request.DocumentationPublicId,
            fileName,
            fileBytes,
            detectedFormat.Value.ContentType,
            cancellationToken);

        var relativeUrl = $"/assets/branding/{fileName}";

        // The default arm receives every kind not listed here, including Logo, and sets the logo
        // URL.
        switch (request.Kind)
        {
            case BrandingAssetKind.Favicon:
                documentation.SetFaviconUrl(relativeUrl);
                break;
            case BrandingAssetKind.OgImage:
                documentation.SetOgImageUrl(relativeUrl);
                break;
            case BrandingAssetKind.LogoDark:
                documentation.SetLogoDarkUrl(relativeUrl);
                break;
            case BrandingAssetKind.BackgroundImage:
                documentation.SetBackgroundImageUrl(relativeUrl);
                break;
            case BrandingAssetKind.BackgroundImageDark:
                documentation.SetBackgroundImageDarkUrl(relativeUrl);
                break;
            default:
                documentation.SetLogoUrl(relativeUrl);
                break;
        }

        // The entity is saved only after the upload call returns, so an upload that throws leaves
        // the documentation unchanged.
        documentation.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new UploadBrandingAssetResult(relativeUrl);
    }
}
