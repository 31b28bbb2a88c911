/*
 * Lists an organization's non-deleted document templates, optionally narrowed to one page type,
 * then sorts them and projects them to DTOs within a single read-only query.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetOrgDocTemplatesQueryHandler(DocumentationDbContext dbContext) : IQueryHandler<GetOrgDocTemplatesQuery, List<OrgDocTemplateDto>>
{
    public async Task<List<OrgDocTemplateDto>> Handle(GetOrgDocTemplatesQuery request, CancellationToken cancellationToken)
    {
        var query = dbContext.OrgDocTemplates
            .AsNoTracking()
            .Where(t => t.OrganizationId == request.OrganizationId && !t.IsDeleted);

        // With no PageType supplied, this filter is skipped and templates of every page type are
        // returned.
        if (request.PageType.HasValue)
        {
            query = query.Where(t => t.PageType == request.PageType.Value);
        }

        // Results group by PageType, then by SortOrder within each type, and templates sharing
        // both values have no defined order. No match yields an empty list rather than an error.
        return await query
            .OrderBy(t => t.PageType).ThenBy(t => t.SortOrder)
            .Select(t => new OrgDocTemplateDto(
                t.PublicId,
                t.PageType,
                t.Name,
                t.Description,
                t.Content,
                t.SortOrder,
                t.CreatedAt,
                t.ModifiedAt,
                Convert.ToBase64String(t.RowVersion)))
            .ToListAsync(cancellationToken);
    }
}
