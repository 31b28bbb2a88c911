/*
 * Answers a paged query for an organization's smart mock matching rules, optionally filtered by
 * category. It first finds the organization's defaults record, then counts and pages the
 * non-deleted rules attached to it. It returns that page together with the total count, and it
 * reads without change tracking.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetOrgSmartMockRules;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetOrgSmartMockRulesQueryHandler
    : IQueryHandler<GetOrgSmartMockRulesQuery, OrgSmartMockMatchingRuleListDto>
{
    private readonly MockServerDbContext _dbContext;

    public GetOrgSmartMockRulesQueryHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrgSmartMockMatchingRuleListDto> Handle(
        GetOrgSmartMockRulesQuery request,
        CancellationToken cancellationToken)
    {
        // Resolve the org defaults entity
        var defaults = await _dbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);

        // With no defaults record the organization has no rules, so an empty list with a zero
        // count is returned.
        if (defaults is null)
            return new OrgSmartMockMatchingRuleListDto(Array.Empty<OrgSmartMockMatchingRuleDto>(), 0);

        var baseQuery = _dbContext.OrgSmartMockMatchingRules
            .Where(r => r.OrgDefaultsId == defaults.Id && !r.IsDeleted)
            .AsNoTracking();

        if (request.Category.HasValue)
            baseQuery = baseQuery.Where(r => (int)r.Category == (int)request.Category.Value);

        // The count is taken before Skip and Take, so it covers every matching rule: with 30
        // matches, Skip 20 and Take 10, the result holds 10 rules and a total of 30.
        var totalCount = await baseQuery.CountAsync(cancellationToken);

        // Ordering by condition type, then sort order, gives the pages a defined order before Skip
        // and Take are applied.
        var rules = await baseQuery
            .OrderBy(r => r.ConditionType)
            .ThenBy(r => r.SortOrder)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(r => new OrgSmartMockMatchingRuleDto(
                r.PublicId,
                r.DataType,
                r.ConditionType,
                r.ConditionDetails,
                r.CaseSensitive,
                r.FakerType,
                r.Category,
                r.Remark,
                r.IsEnabled,
                r.SortOrder,
                r.CreatedAt,
                r.ModifiedAt))
            .ToListAsync(cancellationToken);

        return new OrgSmartMockMatchingRuleListDto(rules, totalCount);
    }
}
