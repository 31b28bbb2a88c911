/*
 * Returns an organization's non-deleted SCIM bearer tokens, newest first, as DTOs. The
 * organization is first looked up by its public id, then its tokens are projected in a single
 * query that also fetches the public id of any linked SSO connection through a subquery. The rows
 * are then mapped to DTOs in memory.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetScimBearerTokens;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class GetScimBearerTokensQueryHandler : IQueryHandler<GetScimBearerTokensQuery, IReadOnlyList<ScimBearerTokenDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetScimBearerTokensQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<ScimBearerTokenDto>> Handle(GetScimBearerTokensQuery request, CancellationToken cancellationToken)
    {
        // Tracking is switched off because these entities are only read, never changed.
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(
                o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted,
                cancellationToken);

        // A soft-deleted organization is handled like a missing one, so none of its tokens are
        // ever listed.
        if (organization is null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Only the fields the DTO needs are selected, and the internal SSO connection id is
        // swapped for that connection's public id; tokens with no connection get null.
        var tokens = await _dbContext.ScimBearerTokens
            .AsNoTracking()
            .Where(t => t.OrganizationId == organization.Id && !t.IsDeleted)
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => new
            {
                t.PublicId,
                t.Name,
                t.TokenPrefix,
                SsoConnectionPublicId = t.SsoConnectionId.HasValue
                    ? _dbContext.SsoConnections
                        .Where(c => c.Id == t.SsoConnectionId.Value)
                        .Select(c => c.PublicId)
                        .FirstOrDefault()
                    : (Guid?)null,
                t.ExpiresAt,
                t.LastUsedAt,
                t.LastUsedIp,
                t.IsRevoked,
                t.RevokedAt,
                t.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // An empty Guid from the subquery is reported as null, the same as a token with no
        // connection.
        return tokens.Select(t => new ScimBearerTokenDto(
            t.PublicId,
            t.Name,
            t.TokenPrefix,
            t.SsoConnectionPublicId == Guid.Empty ? null : t.SsoConnectionPublicId,
            t.ExpiresAt,
            t.LastUsedAt,
            t.LastUsedIp,
            t.IsRevoked,
            t.RevokedAt,
            t.CreatedAt
        )).ToList();
    }
}
