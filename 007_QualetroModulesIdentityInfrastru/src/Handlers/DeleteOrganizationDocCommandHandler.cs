/*
 * Deletes one document that belongs to an organization. It looks up the organization by public id,
 * finds the document only within that organization, calls Delete with the deleting user and saves.
 */
using Qualetro.Shared.CQRS;

using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.DeleteOrganizationDoc;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class DeleteOrganizationDocCommandHandler(
    IdentityDbContext dbContext
) : ICommandHandler<DeleteOrganizationDocCommand, Unit>
{
    public async Task<Unit> Handle(DeleteOrganizationDocCommand request, CancellationToken cancellationToken)
    {
        var org = await dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Matching on both the organization id and the document public id means a document from
        // another organization gives DOC_NOT_FOUND and is not deleted.
        var doc = await dbContext.OrganizationDocs.FirstOrDefaultAsync(
            d => d.OrganizationId == org.Id && d.PublicId == request.DocPublicId, cancellationToken)
            ?? throw new NotFoundException($"Document {request.DocPublicId} not found.", "DOC_NOT_FOUND");

        doc.Delete(request.DeleterUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
