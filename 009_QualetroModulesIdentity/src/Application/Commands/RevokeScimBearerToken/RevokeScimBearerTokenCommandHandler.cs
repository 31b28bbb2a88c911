/*
 * Deactivates one active SCIM bearer token belonging to an organization, saves, then evicts cache
 * entries tagged with that token's hash.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Identity.Application.Common.Interfaces;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Shared.Caching;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Application.Commands.RevokeScimBearerToken;

public sealed class RevokeScimBearerTokenCommandHandler(
    IIdentityDbContext context,
    ICacheBackend cache) : IRequestHandler<RevokeScimBearerTokenCommand, Unit>
{
    public async Task<Unit> Handle(RevokeScimBearerTokenCommand request, CancellationToken cancellationToken)
    {
        // Org-scoped lookup: a SCIM admin in OrgA cannot revoke an OrgB token even
        // with a valid PublicId.
        ScimBearerToken? token = await context.ScimBearerTokens
            .FirstOrDefaultAsync(
                t => t.PublicId == request.TokenPublicId
                    && t.Organization.PublicId == request.OrganizationPublicId
                    && t.IsActive,
                cancellationToken);

        // Rotation throws for the same lookup miss, but revocation returns success here.
        if (token is null)
        {
            // Already revoked or unknown — idempotent no-op.
            return Unit.Value;
        }

        // The hash is read before the save. The cache is evicted only after the commit, so a save
        // that throws leaves both the database and the cache unchanged.
        string tokenHash = token.TokenHash;
        token.IsActive = false;
        await context.SaveChangesAsync(cancellationToken);

        await cache.InvalidateByTagAsync(CacheTags.ScimBearerToken(tokenHash), cancellationToken);

        return Unit.Value;
    }
}
