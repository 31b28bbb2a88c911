/*
 * Fetches one document template for an organization, skipping soft-deleted rows, and projects it
 * to a DTO inside the database query so only the needed columns are read; no match becomes a
 * NotFoundException.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplate;
using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetOrgDocTemplateQueryHandler(DocumentationDbContext dbContext) : IQueryHandler<GetOrgDocTemplateQuery, OrgDocTemplateDto>
{
    public async Task<OrgDocTemplateDto> Handle(GetOrgDocTemplateQuery request, CancellationToken cancellationToken)
    {
        // Matching on OrganizationId as well as PublicId means a template id from another
        // organization is treated like an unknown id.
        var template = await dbContext.OrgDocTemplates
            .AsNoTracking()
            .Where(t => t.PublicId == request.TemplatePublicId && t.OrganizationId == request.OrganizationId && !t.IsDeleted)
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
            .FirstOrDefaultAsync(cancellationToken);

        // Deleted, foreign and nonexistent templates all reach this branch and get the same error
        // code.
        if (template == null)
        {
            throw new NotFoundException("Template not found.", "TEMPLATE_NOT_FOUND");
        }

        return template;
    }
}
