/*
 * Loads one organization-level header policy (Level 0, not soft-deleted) with its scopes and
 * header entries, then fetches the referenced header components in a second query and builds a
 * detail DTO from both. The lookup is filtered by organization, so a matching public id in another
 * organization is reported as not found.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicyById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgHeaderPolicyByIdQueryHandler
    : IQueryHandler<GetOrgHeaderPolicyByIdQuery, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetOrgHeaderPolicyByIdQueryHandler(ApiDesignDbContext dbContext) => _dbContext = dbContext;

    public async Task<HeaderPolicyDetailDto> Handle(GetOrgHeaderPolicyByIdQuery request, CancellationToken cancellationToken)
    {
        // A missing policy, another organization's policy, a non-zero level or a soft-deleted row
        // all end in NotFoundException rather than a null result.
        var policy = await _dbContext.HeaderPolicies
            .AsNoTracking()
            .Include(h => h.Scopes)
            .Include(h => h.Headers)
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderPolicyPublicId
                                   && h.OrganizationId == request.OrganizationId
                                   && h.Level == 0
                                   && !h.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        var headerComponentIds = policy.Headers.Select(h => h.HeaderComponentId).ToList();
        // All referenced components come from one query keyed by internal Id, rather than one
        // lookup per header, and only Id, PublicId and Name are read.
        var components = await _dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => headerComponentIds.Contains(h.Id))
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToDictionaryAsync(h => h.Id, cancellationToken);

        var scopes = policy.Scopes.Select(s => new HeaderPolicyScopeDto(
            s.PublicId,
            s.ScopeType.ToString().ToLowerInvariant(),
            s.StatusCodeRange,
            s.ExactStatusCode)).ToList();

        var headers = policy.Headers
            .OrderBy(h => h.SortOrder)
            .Select(h =>
            {
                // A header whose component is absent from the dictionary still appears, with
                // Guid.Empty and "Unknown" in place of the component's values.
                components.TryGetValue(h.HeaderComponentId, out var comp);
                return new HeaderPolicyHeaderDto(
                    h.PublicId,
                    comp?.PublicId ?? Guid.Empty,
                    comp?.Name ?? "Unknown",
                    h.SortOrder);
            }).ToList();

        // RowVersion bytes are returned as Base64 text.
        return new HeaderPolicyDetailDto(
            policy.PublicId,
            policy.Name,
            policy.Description,
            policy.Priority,
            policy.IsEnabled,
            scopes,
            headers,
            policy.CreatedAt,
            policy.ModifiedAt,
            Convert.ToBase64String(policy.RowVersion));
    }
}
