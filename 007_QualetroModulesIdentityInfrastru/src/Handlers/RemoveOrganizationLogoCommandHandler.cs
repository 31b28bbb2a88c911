/*
 * Clears an organization's logo. It looks up the organization by public id, skipping soft-deleted
 * ones. It deletes the stored file, whose name is the last path segment of the logo URL, from a
 * configured storage container. It then nulls the logo, records the modifying user and saves; the
 * storage delete runs before the database save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Qualetro.Modules.Identity.Application.Commands.RemoveOrganizationLogo;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RemoveOrganizationLogoCommandHandler : ICommandHandler<RemoveOrganizationLogoCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IFileStorageService _fileStorage;
    private readonly string _containerName;

    public RemoveOrganizationLogoCommandHandler(
        IdentityDbContext dbContext,
        IFileStorageService fileStorage,
        IConfiguration configuration)
    {
        _dbContext = dbContext;
        _fileStorage = fileStorage;
        // The container comes from this configuration key, and "organization-logos" is used when
        // the key is absent.
        _containerName = configuration["AzureStorage:OrganizationLogosContainer"] ?? "organization-logos";
    }

    public async Task Handle(RemoveOrganizationLogoCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");
        }

        // A null or empty logo returns early, with no storage call and no save.
        if (string.IsNullOrEmpty(organization.LogoUrl))
        {
            return; // Nothing to remove
        }

        // Extract blob name from URL
        var uri = new Uri(organization.LogoUrl);
        // The Uri constructor throws on a relative or malformed URL. A local path of
        // "/organization-logos/abc.png" gives "abc.png", so any folders before the last segment
        // are dropped.
        var blobName = Path.GetFileName(uri.LocalPath);

        // A URL ending in "/" yields an empty name; the storage delete is skipped, but the logo is
        // still cleared.
        if (!string.IsNullOrEmpty(blobName))
        {
            await _fileStorage.DeleteAsync(_containerName, blobName, cancellationToken);
        }

        organization.UpdateLogo(null);
        organization.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
