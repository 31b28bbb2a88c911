using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Application.Commands.UploadDocImage;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UploadDocImageCommandHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPortalBlobStorageService blobStorageService,
    ILogger<UploadDocImageCommandHandler> logger)
    : ICommandHandler<UploadDocImageCommand, UploadDocImageResult>
{
    /// <summary>Hard cap on an uploaded doc image. Above this the upload is rejected with a
    /// validation error rather than processed or stored.</summary>
    private const long MaxImageSizeBytes = 5 * 1024 * 1024;

    public async Task<UploadDocImageResult> Handle(UploadDocImageCommand request, CancellationToken cancellationToken)
    {
        // Deleted projects are treated as missing, and only the id and organization are loaded
        // because nothing else from the project is used.
        var project = await projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (project is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The documentation must belong to the resolved project, so a documentation id paired with
        // another project's id is reported as not found.
        var documentation = await dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == project.Id
                && !d.IsDeleted, cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        using var memoryStream = new MemoryStream();
        await request.FileStream.CopyToAsync(memoryStream, cancellationToken);
        // The whole upload is buffered in memory before the size check, so the 5 MB cap applies
        // after the stream has been fully read.
        var fileBytes = memoryStream.ToArray();

        if (fileBytes.Length == 0)
            throw ValidationException.ForProperty("File", "Image file is empty.");

        // Cap the upload size before doing any decode work.
        if (fileBytes.Length > MaxImageSizeBytes)
            throw ValidationException.ForProperty("File", $"Image exceeds the maximum allowed size of {MaxImageSizeBytes / (1024 * 1024)} MB.");

        var format = ImageAssetValidation.DetectImageFormat(fileBytes);

        if (format is null)
            throw ValidationException.ForProperty("File", "Unsupported image format. Allowed: PNG, JPEG, GIF, WebP, SVG.");

        var formatValue = format.Value;
        // SVG is sanitized before dimensions are read, so any later step, including the stored
        // blob, sees only the cleaned markup.
        if (formatValue.Extension == "svg")
            fileBytes = ImageAssetValidation.SanitizeSvg(fileBytes);

        var dimensions = ImageAssetValidation.TryReadDimensions(fileBytes);

        // Optimize raster images before the blob is uploaded so the stored bytes and the
        // recorded DocImage row always agree.
        if (formatValue.Extension is "png" or "jpg" or "webp")
        {
            DocImageOptimizer.OptimizedImage? optimized
                = DocImageOptimizer.Optimize(fileBytes, formatValue);

            // A null result leaves the original bytes, format and dimensions in place, so the
            // upload still succeeds with the unoptimized image.
            if (optimized is not null)
            {
                fileBytes = optimized.Bytes;
                // The optimizer may return a different format, so the file extension and content
                // type used below follow its output rather than the detected input.
                formatValue = optimized.Format;
                dimensions = (optimized.Width, optimized.Height);
            }
            else if (formatValue.Extension != "webp")
            {
                // A PNG or JPEG that could not be optimized is stored as-is rather than rejected,
                // but leave a trace of it in the log.
                logger.LogWarning(
                    "Doc image upload for documentation {DocumentationId}: {Extension} body did not decode; storing the original bytes unoptimized.",
                    request.DocumentationPublicId, formatValue.Extension);
            }
        }

        // The name is a fresh GUID in "N" form, 32 hex digits with no dashes, plus the final
        // extension, so uploads never reuse a name chosen by the client.
        var fileName = $"{Guid.NewGuid():N}.{formatValue.Extension}";
        var url = await blobStorageService.UploadDocImageAsync(
            request.DocumentationPublicId, fileName, fileBytes, formatValue.ContentType, cancellationToken);

        // Record the image's dimensions on a row, only when they could be read.
        if (dimensions is { } dims)
        {
            var docImage = DocImage.Create(documentation.Id, project.OrganizationId, fileName,
                dims.Width, dims.Height);
            dbContext.DocImages.Add(docImage);
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // Once the doc has a verified custom domain, the returned link points at that domain;
        // otherwise the storage URL is returned.
        var renderedUrl = documentation.CustomDomainStatus == CustomDomainStatus.Verified && !string.IsNullOrEmpty(documentation.CustomDomain)
            ? $"https://{documentation.CustomDomain}/assets/images/{fileName}"
            : url;

        // Width and height are null when the dimensions could not be read, matching the case where
        // no row was saved.
        return new UploadDocImageResult(renderedUrl, dimensions?.Width, dimensions?.Height);
    }
}
