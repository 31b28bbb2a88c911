/*
 * Lists the API keys of one organization that are not deleted, newest first, as ApiKeyDto
 * summaries. The organization is found by public id and must not be soft-deleted; otherwise
 * NotFoundException is thrown before any key is read.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetApiKeys;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetApiKeysQueryHandler
    : IQueryHandler<GetApiKeysQuery, IReadOnlyList<ApiKeyDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetApiKeysQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<ApiKeyDto>> Handle(
        GetApiKeysQuery request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Keys are matched on the organization's internal id and projected to ApiKeyDto inside the
        // query, so only the listed fields are fetched. The creator's email is used when the name
        // is null.
        var apiKeys = await _dbContext.ApiKeys
            .AsNoTracking()
            .Where(k => k.OrganizationId == organization.Id && !k.IsDeleted)
            .Include(k => k.CreatedByUser)
            .OrderByDescending(k => k.CreatedAt)
            .Select(k => new ApiKeyDto(
                k.PublicId,
                k.Name,
                k.KeyPrefix,
                k.CreatedAt,
                k.ExpiresAt,
                k.LastUsedAt,
                k.IsRevoked,
                k.CreatedByUser.Name ?? k.CreatedByUser.Email))
            .ToListAsync(cancellationToken);

        // An organization with no keys yields an empty list, not an exception.
        return apiKeys;
    }
}
