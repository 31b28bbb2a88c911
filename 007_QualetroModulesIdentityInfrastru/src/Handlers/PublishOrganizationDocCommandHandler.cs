/*
 * Publishes one document belonging to an organization, where both are looked up by their public
 * ids and either missing one raises a not-found error. The document query also matches on the
 * organization's internal id, so a document id that belongs to another organization is reported as
 * not found. Publish and SetModified change the tracked entity, and one SaveChangesAsync writes
 * both changes together.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.PublishOrganizationDoc;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles publishing an organization document.
/// </summary>
public class PublishOrganizationDocCommandHandler
    : ICommandHandler<PublishOrganizationDocCommand, Unit>
{
    private readonly IdentityDbContext _dbContext;

    public PublishOrganizationDocCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Unit> Handle(
        PublishOrganizationDocCommand request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Filtering on organization.Id keeps a caller from publishing a document outside the
        // organization named in the request.
        var doc = await _dbContext.OrganizationDocs
            .FirstOrDefaultAsync(d => d.OrganizationId == organization.Id
                                   && d.PublicId == request.DocPublicId, cancellationToken)
            ?? throw new NotFoundException($"Document {request.DocPublicId} not found.", "DOC_NOT_FOUND");

        doc.Publish();
        doc.SetModified(request.ModifierUserId);

        // Until this call, Publish and SetModified only change the tracked entity in memory.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
