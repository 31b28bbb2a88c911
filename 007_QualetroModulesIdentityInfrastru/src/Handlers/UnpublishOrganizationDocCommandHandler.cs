/*
 * Handles the command that unpublishes one document of an organization. It resolves the
 * organization by public id, then finds the document within that organization. It marks the
 * document unpublished with the modifying user, saves, and returns MediatR's Unit because there is
 * no result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UnpublishOrganizationDoc;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class UnpublishOrganizationDocCommandHandler
    : ICommandHandler<UnpublishOrganizationDocCommand, Unit>
{
    private readonly IdentityDbContext _dbContext;

    public UnpublishOrganizationDocCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Unit> Handle(UnpublishOrganizationDocCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException(
                $"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // The document must match both its public id and the organization's internal id, so a
        // document that exists under another organization still raises DOC_NOT_FOUND.
        var doc = await _dbContext.OrganizationDocs
            .FirstOrDefaultAsync(d => d.OrganizationId == organization.Id && d.PublicId == request.DocPublicId, cancellationToken)
            ?? throw new NotFoundException($"Document {request.DocPublicId} not found.", "DOC_NOT_FOUND");

        // Nothing is written until SaveChangesAsync, so a missing organization or document leaves
        // the database untouched.
        doc.Unpublish();
        doc.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
