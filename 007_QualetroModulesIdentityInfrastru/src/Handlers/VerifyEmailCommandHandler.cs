/*
 * Confirms a user's email from a verification link token. The raw token is hashed, matched against
 * stored hashes and then checked for validity. After that, every unused token of the user is
 * marked as used and the user is marked verified locally and at Auth0, and all local changes are
 * saved in one SaveChangesAsync. The response reports whether the email was already verified and
 * names the user's first organization, if any.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.VerifyEmail;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Security.Cryptography;
using System.Text;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class VerifyEmailCommandHandler
    : ICommandHandler<VerifyEmailCommand, VerifyEmailResponse>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IAuth0ManagementService _auth0;

    public VerifyEmailCommandHandler(IdentityDbContext dbContext, IAuth0ManagementService auth0)
    {
        _dbContext = dbContext;
        _auth0 = auth0;
    }

    public async Task<VerifyEmailResponse> Handle(
        VerifyEmailCommand request,
        CancellationToken cancellationToken)
    {
        // Hash the raw token from the query string to look up the stored record
        var tokenHash = HashToken(request.Token);

        var tokenEntity = await _dbContext.EmailVerificationTokens
            .FirstOrDefaultAsync(t => t.TokenHash == tokenHash, cancellationToken)
            ?? throw new ValidationException(
                "Verification link is invalid or has expired.",
                "INVALID_VERIFICATION_TOKEN");

        // A token that is found but not valid gets the same message and code as an unknown one, so
        // the response does not tell the two cases apart.
        if (!tokenEntity.IsValid)
        {
            throw new ValidationException(
                "Verification link is invalid or has expired.",
                "INVALID_VERIFICATION_TOKEN");
        }

        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Id == tokenEntity.UserId, cancellationToken)
            ?? throw new NotFoundException(
                $"User with Id {tokenEntity.UserId} not found.", "USER_NOT_FOUND");

        // Mark all pending verification tokens for this user as consumed
        var allPendingTokens = await _dbContext.EmailVerificationTokens
            .Where(t => t.UserId == user.Id && t.UsedAt == null)
            .ToListAsync(cancellationToken);

        // This includes the presented token if its UsedAt was null, so every outstanding token for
        // this user is marked used at once.
        foreach (var t in allPendingTokens)
        {
            t.MarkAsUsed();
        }

        // Taken before MarkEmailVerified, so it reflects the state the request found rather than
        // the state after this call.
        var alreadyVerified = user.EmailVerifiedAt is not null;
        user.MarkEmailVerified();

        // Mark the email as verified at the identity provider
        await _auth0.UpdateUserEmailVerifiedAsync(user.Auth0Id, true, cancellationToken);

        // Saving after the Auth0 call means that if Auth0 throws, neither the token changes nor
        // the verified flag are stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The user's first organization (if any) lets the caller continue into it.
        var organization = await _dbContext.OrganizationMembers
            .AsNoTracking()
            .Where(m => m.UserId == user.Id)
            .OrderBy(m => m.Id)
            .Join(_dbContext.Organizations.AsNoTracking(), m => m.OrganizationId, o => o.Id,
                (m, o) => new { o.PublicId, o.Slug })
            .FirstOrDefaultAsync(cancellationToken);

        // The organization fields are null when the user has no membership; otherwise the
        // membership with the lowest Id is used.
        return new VerifyEmailResponse(alreadyVerified, user.Email, organization?.PublicId, organization?.Slug);
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes gives 32 bytes, returned as 64 lowercase hex characters. The
    /// stored TokenHash must be produced the same way, or the lookup finds nothing.
    /// </summary>
    private static string HashToken(string token)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
    
} 
