/*
 * Replaces an organization's active SCIM bearer token. The current row is found by token and
 * organization public ids. IScimBearerTokenService issues a new token with the same name and the
 * caller's user id. The old row is then deactivated and saved, and its cache tag is evicted. The
 * DTO returned by IssueAsync goes back to the caller.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Identity.Application.Common.Interfaces;
using Qualetro.Modules.Identity.Application.Services.Scim;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Shared.Caching;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Application.Commands.RotateScimBearerToken;

public sealed class RotateScimBearerTokenCommandHandler(
    IIdentityDbContext context,
    IScimBearerTokenService bearers,
    ICacheBackend cache) : IRequestHandler<RotateScimBearerTokenCommand, ScimBearerTokenCreatedDto>
{
    public async Task<ScimBearerTokenCreatedDto> Handle(RotateScimBearerTokenCommand request, CancellationToken cancellationToken)
    {
        ScimBearerToken? current = await context.ScimBearerTokens
            .FirstOrDefaultAsync(
                t => t.PublicId == request.TokenPublicId
                    && t.Organization.PublicId == request.OrganizationPublicId
                    && t.IsActive,
                cancellationToken);

        // An unknown or inactive token, or one from another organization, throws here before any
        // replacement is issued.
        if (current is null)
        {
            throw new NotFoundException(nameof(ScimBearerToken), request.TokenPublicId);
        }

        // Issue the new row before deactivating the old one so a transient DB error
        // during Issue leaves the prior token intact and recoverable.
        ScimBearerTokenCreatedDto created = await bearers.IssueAsync(
            request.OrganizationPublicId,
            current.Name,
            request.UserId,
            cancellationToken);

        current.IsActive = false;
        await context.SaveChangesAsync(cancellationToken);

        // Reads the old row's hash back with a synchronous query. It has no IsActive condition, so
        // it matches the row just deactivated.
        string token = context.ScimBearerTokens
            .AsNoTracking()
            .Where(t => t.PublicId == request.TokenPublicId)
            .Select(t => t.TokenHash)
            .First();

        await cache.InvalidateByTagAsync(CacheTags.ScimBearerToken(token), cancellationToken);

        return created;
    }
}
