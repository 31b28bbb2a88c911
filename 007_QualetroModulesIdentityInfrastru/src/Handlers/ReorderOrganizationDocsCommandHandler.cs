/*
 * Rewrites the display order of an organization's documents from the ordered list of public ids in
 * the command. All of the organization's documents are loaded once, and each listed id's position
 * in the list becomes that document's order; everything is saved in one call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.ReorderOrganizationDocs;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class ReorderOrganizationDocsCommandHandler : ICommandHandler<ReorderOrganizationDocsCommand, Unit>
{
    private readonly IdentityDbContext _dbContext;

    public ReorderOrganizationDocsCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Unit> Handle(ReorderOrganizationDocsCommand request, CancellationToken cancellationToken)
    {
        // A missing organization throws through the null-coalescing throw before any documents are
        // loaded.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        var docs = await _dbContext.OrganizationDocs
            .Where(d => d.OrganizationId == organization.Id)
            .ToListAsync(cancellationToken);

        // For DocIds [B, A], B gets order 0 and A gets order 1. Ids not belonging to the
        // organization are skipped. Documents left out of the list keep their old order, and a
        // duplicated id ends up with its last position.
        for (int i = 0; i < request.DocIds.Count; i++)
        {
            var docId = request.DocIds[i];
            // The lookup is a linear scan of the in-memory list for each id.
            var doc = docs.FirstOrDefault(d => d.PublicId == docId);
            if (doc is not null)
            {
                doc.SetOrder(i);
                doc.SetModified(request.ModifierUserId);
            }
        }

        // The save happens even when no id matched, in which case nothing is written.
        await _dbContext.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
