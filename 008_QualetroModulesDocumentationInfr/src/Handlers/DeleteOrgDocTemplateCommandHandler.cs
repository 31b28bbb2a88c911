/*
 * Deletes an organization's document template. The template is found by its public id within the
 * requesting organization, Delete is called on it with the deleting user's id, and the change is
 * saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteOrgDocTemplate;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteOrgDocTemplateCommandHandler(DocumentationDbContext dbContext)
    : ICommandHandler<DeleteOrgDocTemplateCommand>
{
    public async Task Handle(DeleteOrgDocTemplateCommand request, CancellationToken cancellationToken)
    {
        // A tracked lookup filtered by organization. A template from another organization, or one
        // already marked deleted, raises the not-found error instead of being changed.
        var template = await dbContext.OrgDocTemplates
            .FirstOrDefaultAsync(t =>
                t.PublicId == request.TemplatePublicId
                && t.OrganizationId == request.OrganizationId
                && !t.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Template not found.", "TEMPLATE_NOT_FOUND");

        template.Delete(request.DeletedByUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
