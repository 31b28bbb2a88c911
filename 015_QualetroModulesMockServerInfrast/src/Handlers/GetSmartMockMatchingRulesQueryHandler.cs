/*
 * Returns one page of a mock server's non-deleted smart-mock matching rules, limited to the
 * requesting organization and optionally filtered by built-in flag and category. The handler first
 * resolves the server by public id and organization. It then builds a single filtered query and
 * uses it twice: once for the total count and once for the ordered, paged projection into DTOs.
 * Reads use no tracking, so nothing is left attached to the context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.MockServer.Application.Queries.GetSmartMockMatchingRules;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetSmartMockMatchingRulesQueryHandler : IQueryHandler<GetSmartMockMatchingRulesQuery, SmartMockMatchingRuleListDto>
{
    private readonly MockServerDbContext _dbContext;

    public GetSmartMockMatchingRulesQueryHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SmartMockMatchingRuleListDto> Handle(
        GetSmartMockMatchingRulesQuery request,
        CancellationToken cancellationToken)
    {
        var mockServer = await _dbContext.MockServers
            .AsNoTracking()
            .FirstOrDefaultAsync(
                m => m.PublicId == request.MockServerPublicId &&
                     m.OrganizationId == request.OrganizationId,
                cancellationToken);

        // Both the public id and the organization are in one lookup, so a server owned by another
        // organization gets the same not-found error as a missing one.
        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        IQueryable<SmartMockMatchingRuleEntity> query = _dbContext.SmartMockMatchingRules
            .Where(r => r.MockServerId == mockServer.Id && !r.IsDeleted)
            .AsNoTracking();

        if (request.IsBuiltIn.HasValue)
        {
            query = query.Where(r => r.IsBuiltIn == request.IsBuiltIn.Value);
        }

        if (request.Category.HasValue)
        {
            // Both sides are compared by their integer values, so the entity and request category
            // enums match by number, not by name.
            query = query.Where(r => (int)r.Category == (int)request.Category.Value);
        }

        // The count runs before Skip and Take, so it counts every filtered rule. For example, with
        // 25 matches, Skip 20 and Take 10, the handler returns 5 items and a totalCount of 25.
        var totalCount = await query.CountAsync(cancellationToken);

        // Sorting on the boolean puts false before true. Within each group, rules are ordered by
        // condition type and then by SortOrder, which gives pages a consistent order.
        var items = await query
            .OrderBy(r => r.IsBuiltIn)            // user rules first
            .ThenBy(r => r.ConditionType)
            .ThenBy(r => r.SortOrder)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(r => new SmartMockMatchingRuleDto(
                r.PublicId,
                r.DataType,
                r.ConditionType,
                r.ConditionDetails,
                r.CaseSensitive,
                r.FakerType,
                r.Category,
                r.Remark,
                r.IsBuiltIn,
                r.IsEnabled,
                r.SortOrder,
                r.CreatedAt,
                r.ModifiedAt))
            .ToListAsync(cancellationToken);

        return new SmartMockMatchingRuleListDto(items, totalCount);
    }
}
