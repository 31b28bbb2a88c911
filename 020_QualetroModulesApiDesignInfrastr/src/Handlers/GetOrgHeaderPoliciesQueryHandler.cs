/*
 * Lists an organization's non-deleted, organization-level header policies in priority order. Rows
 * are read untracked and projected in the query, then mapped in memory to DTOs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicies;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgHeaderPoliciesQueryHandler : IQueryHandler<GetOrgHeaderPoliciesQuery, HeaderPolicyListDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetOrgHeaderPoliciesQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<HeaderPolicyListDto> Handle(GetOrgHeaderPoliciesQuery request, CancellationToken cancellationToken)
    {
        var items = await _dbContext.HeaderPolicies
            .AsNoTracking()
            .Where(h => h.OrganizationId == request.OrganizationId && h.Level == Domain.Enums.HeaderPolicyLevel.Organization && !h.IsDeleted)
            .OrderBy(h => h.Priority)
            .Select(h => new
            {
                h.PublicId, h.Name, h.Description, h.Priority, h.IsEnabled,
                ScopeCount = h.Scopes.Count,
                HeaderCount = h.Headers.Count,
                h.CreatedAt, h.ModifiedAt, h.RowVersion
            })
            .ToListAsync(cancellationToken);

        // The Base64 conversion of RowVersion runs on the already-loaded rows.
        var dtos = items.Select(h => new HeaderPolicyDto(
            h.PublicId, h.Name, h.Description, h.Priority, h.IsEnabled,
            h.ScopeCount, h.HeaderCount, h.CreatedAt, h.ModifiedAt,
            Convert.ToBase64String(h.RowVersion))).ToList();

        // The total is just the number of returned items, since no paging is applied.
        return new HeaderPolicyListDto(dtos, dtos.Count);
    }
}
