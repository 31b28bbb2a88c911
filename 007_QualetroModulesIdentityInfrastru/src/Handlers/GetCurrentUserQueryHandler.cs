/*
 * Reads one user by internal Id with EF Core and returns it as a UserDto, or throws
 * NotFoundException when no row matches. The query is projected in the database, so only the DTO's
 * columns are fetched and no entity is tracked.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetCurrentUser;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetCurrentUserQueryHandler : IQueryHandler<GetCurrentUserQuery, UserDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetCurrentUserQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<UserDto> Handle(GetCurrentUserQuery request, CancellationToken cancellationToken)
    {
        // Matches on the internal Id but hands back PublicId; FirstOrDefaultAsync yields null when
        // no user has that Id.
        var userDto = await _dbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == request.UserId)
            .Select(u => new UserDto(
                u.PublicId,
                u.Email,
                u.Name,
                u.AvatarUrl,
                u.HasCompletedOnboarding,
                u.LastLoginAt,
                u.CreatedAt,
                u.EmailVerifiedAt,
                u.PreferredTimeZone
            ))
            .FirstOrDefaultAsync(cancellationToken);

        // A missing user surfaces as error code USER_NOT_FOUND rather than a null result.
        if (userDto == null)
        {
            throw new NotFoundException("User not found.", "USER_NOT_FOUND");
        }

        return userDto;
    }
}
