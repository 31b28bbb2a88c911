using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.UploadUserAvatar;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Stores the signed-in user's avatar image in the avatar container and records its URL on the
/// user; returns the URL. The blob is named after the user, so a new upload of the same format
/// replaces the old file, and a stored avatar of another format is removed after the save.
/// </summary>
public class UploadUserAvatarCommandHandler : ICommandHandler<UploadUserAvatarCommand, string>
{
    private const long MaxAvatarSizeBytes = 1_048_576; // 1MB

    private readonly IdentityDbContext _dbContext;
    private readonly IFileStorageService _fileStorage;
    private readonly ILogger<UploadUserAvatarCommandHandler> _logger;
    private readonly string _containerName;

    public UploadUserAvatarCommandHandler(
        IdentityDbContext dbContext,
        IFileStorageService fileStorage,
        IConfiguration configuration,
        ILogger<UploadUserAvatarCommandHandler> logger)
    {
        _dbContext = dbContext;
        _fileStorage = fileStorage;
        _logger = logger;
        _containerName = configuration["AzureStorage:UserAvatarsContainer"] ?? "user-avatars";
    }

    public async Task<string> Handle(UploadUserAvatarCommand request, CancellationToken cancellationToken)
    {
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException("User not found.", "USER_NOT_FOUND");

        var image = await ImageUploadValidation.ReadAsync(
            request.FileStream, request.FileSize, MaxAvatarSizeBytes, cancellationToken);

        var blobName = $"{user.PublicId:N}{image.Extension}";
        // An avatar that came from the identity provider is not in the container and is left alone.
        var previousBlobName = ImageUploadValidation.OwnBlobName(user.AvatarUrl, _containerName);

        using var content = new MemoryStream(image.Bytes);
        var url = await _fileStorage.UploadAsync(_containerName, blobName, content, image.ContentType, cancellationToken);

        user.UpdateProfile(user.Name, url);
        user.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (previousBlobName is not null && previousBlobName != blobName)
        {
            try
            {
                await _fileStorage.DeleteAsync(_containerName, previousBlobName, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete previous avatar {BlobName} of user {UserId}",
                    previousBlobName, user.Id);
            }
        }

        return url;
    }
}
