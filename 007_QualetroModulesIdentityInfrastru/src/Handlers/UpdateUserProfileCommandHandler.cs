using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateUserProfile;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Updates the signed-in user's own profile. Name is always replaced; a null AvatarUrl or
/// PreferredTimeZone keeps the stored value and an empty one clears it.
/// </summary>
public class UpdateUserProfileCommandHandler : ICommandHandler<UpdateUserProfileCommand, UserDto>
{
    private readonly IdentityDbContext _dbContext;

    public UpdateUserProfileCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<UserDto> Handle(UpdateUserProfileCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ValidationException("Name is required.", "NAME_REQUIRED");

        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException("User not found.", "USER_NOT_FOUND");

        if (request.PreferredTimeZone is not null)
        {
            // As at signup, only a zone the host knows is stored, since an unknown one would fail
            // every later localisation lookup.
            if (request.PreferredTimeZone.Length > 0
                && !TimeZoneInfo.TryFindSystemTimeZoneById(request.PreferredTimeZone, out _))
            {
                throw new ValidationException(
                    $"Unknown time zone: {request.PreferredTimeZone}", "INVALID_TIME_ZONE");
            }

            user.SetPreferredTimeZone(request.PreferredTimeZone.Length > 0 ? request.PreferredTimeZone : null);
        }

        var avatarUrl = request.AvatarUrl is null
            ? user.AvatarUrl
            : request.AvatarUrl.Length > 0 ? request.AvatarUrl : null;

        user.UpdateProfile(request.Name.Trim(), avatarUrl);
        user.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return new UserDto(
            user.PublicId,
            user.Email,
            user.Name!,
            user.AvatarUrl,
            user.HasCompletedOnboarding,
            user.LastLoginAt,
            user.CreatedAt,
            user.EmailVerifiedAt,
            user.PreferredTimeZone);
    }
}
