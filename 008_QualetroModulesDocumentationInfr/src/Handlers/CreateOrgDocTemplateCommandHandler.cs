/*
 * Adds an organization-level documentation template for one page type. Names must be unique among
 * the organization's non-deleted templates of the same page type, compared after trimming the
 * request name. A new template is placed after the existing ones by taking the highest sort order
 * plus one. The template is stamped with the creating user and saved in one SaveChanges call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CreateOrgDocTemplate;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CreateOrgDocTemplateCommandHandler : ICommandHandler<CreateOrgDocTemplateCommand, CreateOrgDocTemplateResult>
{
    private readonly DocumentationDbContext _dbContext;

    public CreateOrgDocTemplateCommandHandler(DocumentationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<CreateOrgDocTemplateResult> Handle(CreateOrgDocTemplateCommand request, CancellationToken cancellationToken)
    {
        var nameConflict = await _dbContext.OrgDocTemplates
            .AnyAsync(t => t.OrganizationId == request.OrganizationId
                           && t.PageType == request.PageType
                           && t.Name == request.Name.Trim()
                           && !t.IsDeleted, cancellationToken);

        if (nameConflict)
            throw new ConflictException(
                $"A template with name '{request.Name.Trim()}' already exists for this page type.",
                "DUPLICATE_TEMPLATE_NAME");

        // The int? cast lets MaxAsync yield null for an empty set, and ?? -1 makes the first
        // template's sort order 0. With orders 0, 1 and 4 present, the next is 5, and deleted
        // templates are not counted.
        var maxSortOrder = await _dbContext.OrgDocTemplates
            .Where(t => t.OrganizationId == request.OrganizationId
                        && t.PageType == request.PageType
                        && !t.IsDeleted)
            .MaxAsync(t => (int?)t.SortOrder, cancellationToken) ?? -1;

        var template = OrgDocTemplate.Create(
            request.OrganizationId,
            request.PageType,
            request.Name,
            request.Content,
            request.Description,
            sortOrder: maxSortOrder + 1);

        template.SetCreated(request.CreatedByUserId);

        _dbContext.OrgDocTemplates.Add(template);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new CreateOrgDocTemplateResult(template.PublicId);
    }
}
