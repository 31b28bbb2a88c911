using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.UploadOrganizationLogo;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Stores an organization's logo image in the logo container and records its URL; returns the
/// URL. The blob is named after the organization, so a new upload of the same format replaces
/// the old file, and a logo of another format is removed after the new one is saved.
/// </summary>
public class UploadOrganizationLogoCommandHandler : ICommandHandler<UploadOrganizationLogoCommand, string>
{
    private const long MaxLogoSizeBytes = 1_048_576; // 1MB

    private readonly IdentityDbContext _dbContext;
    private readonly IFileStorageService _fileStorage;
    private readonly ILogger<UploadOrganizationLogoCommandHandler> _logger;
    private readonly string _containerName;

    public UploadOrganizationLogoCommandHandler(
        IdentityDbContext dbContext,
        IFileStorageService fileStorage,
        IConfiguration configuration,
        ILogger<UploadOrganizationLogoCommandHandler> logger)
    {
        _dbContext = dbContext;
        _fileStorage = fileStorage;
        _logger = logger;
        // The same container RemoveOrganizationLogoCommandHandler deletes from.
        _containerName = configuration["AzureStorage:OrganizationLogosContainer"] ?? "organization-logos";
    }

    public async Task<string> Handle(UploadOrganizationLogoCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        var image = await ImageUploadValidation.ReadAsync(
            request.FileStream, request.FileSize, MaxLogoSizeBytes, cancellationToken);

        // A flat name, since the remove handler takes the last path segment of the URL.
        var blobName = $"{organization.PublicId:N}{image.Extension}";
        var previousBlobName = ImageUploadValidation.OwnBlobName(organization.LogoUrl, _containerName);

        using var content = new MemoryStream(image.Bytes);
        var url = await _fileStorage.UploadAsync(_containerName, blobName, content, image.ContentType, cancellationToken);

        organization.UpdateLogo(url);
        organization.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (previousBlobName is not null && previousBlobName != blobName)
        {
            // The new logo is already stored, so a failed delete only leaves an unused file.
            try
            {
                await _fileStorage.DeleteAsync(_containerName, previousBlobName, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete previous logo {BlobName} of organization {OrgId}",
                    previousBlobName, organization.Id);
            }
        }

        return url;
    }
}
