/*
 * Removes one branding image of a documentation site. It resolves the project, loads the
 * documentation within it and picks the stored URL for the requested asset kind. It then deletes
 * that blob through the portal blob storage service, clears the matching URL, records the
 * modifying user and saves. The two switches over BrandingAssetKind must stay aligned, so that the
 * field cleared is the one whose blob was deleted.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteBrandingAsset;
using Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteBrandingAssetCommandHandler : ICommandHandler<DeleteBrandingAssetCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;

    public DeleteBrandingAssetCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
    }

    public async Task Handle(DeleteBrandingAssetCommand request, CancellationToken cancellationToken)
    {
        // The documentation lookup is filtered by this project id, so a documentation public id
        // from another project, or one whose IsDeleted flag is set, yields null and a
        // NotFoundException.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken);

        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Any kind not listed here falls through to LogoUrl, and the default arm in the switch
        // below must map the same way.
        var blobUrl = request.Kind switch
        {
            BrandingAssetKind.Favicon => documentation.FaviconUrl,
            BrandingAssetKind.OgImage => documentation.OgImageUrl,
            BrandingAssetKind.LogoDark => documentation.LogoDarkUrl,
            BrandingAssetKind.BackgroundImage => documentation.BackgroundImageUrl,
            BrandingAssetKind.BackgroundImageDark => documentation.BackgroundImageDarkUrl,
            _ => documentation.LogoUrl
        };

        // Null and empty both mean nothing is stored, so the request fails with a validation error
        // before blob storage is called.
        if (string.IsNullOrEmpty(blobUrl))
        {
            throw new ValidationException("No branding asset is configured.", "NO_BRANDING_ASSET");
        }

        // This runs before the entity is changed; if the call throws, no setter runs and nothing
        // is saved, so the stored URL stays in place.
        await _blobStorageService.DeleteBrandingBlobAsync(request.DocumentationPublicId, blobUrl, cancellationToken);

        switch (request.Kind)
        {
            case BrandingAssetKind.Favicon:
                documentation.SetFaviconUrl(null);
                break;
            case BrandingAssetKind.OgImage:
                documentation.SetOgImageUrl(null);
                break;
            case BrandingAssetKind.LogoDark:
                documentation.SetLogoDarkUrl(null);
                break;
            case BrandingAssetKind.BackgroundImage:
                documentation.SetBackgroundImageUrl(null);
                break;
            case BrandingAssetKind.BackgroundImageDark:
                documentation.SetBackgroundImageDarkUrl(null);
                break;
            default:
                documentation.SetLogoUrl(null);
                break;
        }
        // One SaveChangesAsync persists both the cleared URL and this modification stamp.
        documentation.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
