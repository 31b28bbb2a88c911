/*
 * Edits an organization's documentation template while keeping template names unique per page type
 * within that organization. The template is found by public id inside the given organization. The
 * duplicate-name query runs only when the trimmed new name differs from the stored one. The entity
 * is then updated, stamped with the modifier and saved, with an optional row-version check, and a
 * DTO of the saved state is returned.
 */
using MediatR;
using Qualetro.Modules.Documentation.Application.Commands.UpdateOrgDocTemplate;
using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateOrgDocTemplateCommandHandler : ICommandHandler<UpdateOrgDocTemplateCommand, OrgDocTemplateDto>
{
    private readonly DocumentationDbContext _dbContext;

    public UpdateOrgDocTemplateCommandHandler(DocumentationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrgDocTemplateDto> Handle(
        UpdateOrgDocTemplateCommand request,
        CancellationToken cancellationToken)
    {
        // Including OrganizationId in the lookup means a template of another organization is
        // reported as not found.
        var template = await _dbContext.OrgDocTemplates
            .FirstOrDefaultAsync(
                t => t.PublicId == request.TemplatePublicId
                    && t.OrganizationId == request.OrganizationId
                    && !t.IsDeleted,
                cancellationToken);

        if (template is null)
            throw new NotFoundException("Template not found.", "TEMPLATE_NOT_FOUND");

        // The comparison is ordinal and uses the trimmed request name. A stored "Intro" with a
        // request of " Intro " skips the duplicate query, while "intro" runs it.
        if (!string.Equals(template.Name, request.Name.Trim(), StringComparison.Ordinal))
        {
            // The page type comes from the stored template. The query excludes the template itself
            // and soft-deleted templates, so the name of a deleted template can be reused.
            var nameExists = await _dbContext.OrgDocTemplates
                .AnyAsync(
                    t => t.OrganizationId == request.OrganizationId
                        && t.PageType == template.PageType
                        && t.Name == request.Name.Trim()
                        && t.Id != template.Id
                        && !t.IsDeleted,
                    cancellationToken);

            if (nameExists)
                throw new ConflictException(
                    $"A template with name '{request.Name.Trim()}' already exists for this page type.",
                    "DUPLICATE_TEMPLATE_NAME");
        }

        template.Update(request.Name, request.Content, request.Description);
        template.SetModified(request.ModifiedByUserId);

        // When supplied, the client's row version replaces the loaded original. If RowVersion is a
        // concurrency token, EF Core's check then compares against what the client last saw.
        if (request.ExpectedRowVersion is not null)
            _dbContext.Entry(template).Property(t => t.RowVersion).OriginalValue = request.ExpectedRowVersion;

        await _dbContext.SaveChangesAsync(cancellationToken);

        return new OrgDocTemplateDto(
            template.PublicId,
            template.PageType,
            template.Name,
            template.Description,
            template.Content,
            template.SortOrder,
            template.CreatedAt,
            template.ModifiedAt,
            Convert.ToBase64String(template.RowVersion));
    }
}
