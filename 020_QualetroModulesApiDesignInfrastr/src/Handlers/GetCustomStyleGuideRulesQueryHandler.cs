/*
 * Reads an organization's custom style guide rules without change tracking, oldest first, and
 * returns them as DTOs through the mapping shared with CreateCustomStyleGuideRuleCommandHandler.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetCustomStyleGuideRules;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetCustomStyleGuideRulesQueryHandler
    : Qualetro.Shared.CQRS.IQueryHandler<GetCustomStyleGuideRulesQuery, IReadOnlyList<CustomStyleGuideRuleDto>>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetCustomStyleGuideRulesQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<CustomStyleGuideRuleDto>> Handle(
        GetCustomStyleGuideRulesQuery request,
        CancellationToken cancellationToken)
    {
        // Rows are loaded before MapToDto runs, so mapping happens in memory; an organization
        // without rules yields an empty list, and equal CreatedAt values leave their order to the
        // database.
        return (await _dbContext.OrgCustomStyleGuideRules
            .AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId)
            .OrderBy(r => r.CreatedAt)
            .ToListAsync(cancellationToken))
            .Select(CreateCustomStyleGuideRuleCommandHandler.MapToDto)
            .ToList();
    }
}
