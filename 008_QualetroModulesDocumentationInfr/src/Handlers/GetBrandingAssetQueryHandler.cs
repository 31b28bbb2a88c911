/*
 * Finds one branding image of a documentation site and returns its stored bytes and content type.
 * The project public id is resolved first. The documentation is then loaded only if it belongs to
 * that project and is not soft-deleted, and NotFoundException is thrown otherwise. The requested
 * kind picks which URL field to read, and that path goes to portal blob storage keyed by the
 * documentation's public id. A missing URL or a missing blob gives null, not an error.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;
using Qualetro.Modules.Documentation.Application.Queries.GetBrandingAsset;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Resolves a branding image URL on the published doc back to raw bytes so the portal can embed it inline.
/// </summary>
public class GetBrandingAssetQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPortalBlobStorageService blobStorageService) : IQueryHandler<GetBrandingAssetQuery, BrandingAssetDownloadDto?>
{
    private readonly DocumentationDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService = blobStorageService;

    public async Task<BrandingAssetDownloadDto?> Handle(GetBrandingAssetQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The full entity is loaded, untracked, because the switch below may read any of six URL
        // columns.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Any kind not listed, including an undefined enum value, falls back to LogoUrl.
        var assetUrl = request.Kind switch
        {
            BrandingAssetKind.Favicon => documentation.FaviconUrl,
            BrandingAssetKind.OgImage => documentation.OgImageUrl,
            BrandingAssetKind.LogoDark => documentation.LogoDarkUrl,
            BrandingAssetKind.BackgroundImage => documentation.BackgroundImageUrl,
            BrandingAssetKind.BackgroundImageDark => documentation.BackgroundImageDarkUrl,
            _ => documentation.LogoUrl
        };

        // A null or empty URL means no asset of this kind is set, so null is returned before blob
        // storage is called.
        if (string.IsNullOrEmpty(assetUrl)) return null;

        // Leading slashes are trimmed, so "/branding/logo.png" is passed as "branding/logo.png".
        var download = await _blobStorageService.DownloadPublishedBlobAsync(
            request.DocumentationPublicId,
            assetUrl.TrimStart('/'),
            cancellationToken);

        // Only the content and content type are carried into the DTO.
        return download is null ? null : new BrandingAssetDownloadDto(download.Content, download.ContentType);
    }
}
