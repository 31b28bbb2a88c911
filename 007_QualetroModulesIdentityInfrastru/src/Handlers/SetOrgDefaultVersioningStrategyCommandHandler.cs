/*
 * Handles the command that stores an organization's default versioning strategy as JSON. The
 * organization is found by its internal id and must not be soft-deleted, otherwise
 * ORGANIZATION_NOT_FOUND is raised. The strategy and the modifying user are then set on the
 * tracked entity and saved in one SaveChanges call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.SetOrgDefaultVersioningStrategy;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class SetOrgDefaultVersioningStrategyCommandHandler
    : ICommandHandler<SetOrgDefaultVersioningStrategyCommand>
{
    private readonly IdentityDbContext _dbContext;

    public SetOrgDefaultVersioningStrategyCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(SetOrgDefaultVersioningStrategyCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Id == request.OrganizationId && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationId} not found.", "ORGANIZATION_NOT_FOUND");

        // Both changes land in the same save, so the strategy and its modifier record are written
        // together or not at all.
        organization.SetDefaultVersioningStrategy(request.StrategyJson);
        organization.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
