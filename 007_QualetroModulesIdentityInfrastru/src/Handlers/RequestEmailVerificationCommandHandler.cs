/*
 * Starts email verification for a user looked up by internal id. An already verified user returns
 * with no changes. Otherwise every unused token of the user is invalidated, a new token is
 * created, both changes are saved together, and only then is the email sent with the raw token.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.RequestEmailVerification;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RequestEmailVerificationCommandHandler : ICommandHandler<RequestEmailVerificationCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly INotificationsModule _notificationsModule;

    public RequestEmailVerificationCommandHandler(
        IdentityDbContext dbContext,
        INotificationsModule notificationsModule)
    {
        _dbContext = dbContext;
        _notificationsModule = notificationsModule;
    }

    public async Task Handle(RequestEmailVerificationCommand request, CancellationToken cancellationToken)
    {
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException("User not found.", "USER_NOT_FOUND");

        // Already verified? No-op.
        if (user.EmailVerifiedAt.HasValue) return;

        // Invalidate any existing active tokens.
        var now = DateTime.UtcNow;
        // Only tokens with UsedAt null are selected, and all of them receive the same invalidation
        // timestamp.
        var existing = await _dbContext.EmailVerificationTokens
            .Where(t => t.UserId == user.Id && t.UsedAt == null)
            .ToListAsync(cancellationToken);
        foreach (var t in existing) t.Invalidate(now);

        // Create returns the entity to store and the raw token; only the raw token is passed to
        // the email.
        var (token, rawToken) = EmailVerificationToken.Create(user.Id);
        _dbContext.EmailVerificationTokens.Add(token);

        // The invalidations and the new token are written in one save, before the send. If sending
        // fails, the new token remains stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _notificationsModule.SendEmailVerificationAsync(user.Email, user.Name, rawToken, cancellationToken);
    }
}
