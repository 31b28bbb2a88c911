/*
 * Handles a SCIM delete of a user. It resolves the organization from its slug and the member from
 * its public id within that organization, then passes the member's Id to the deprovisioning
 * service. The handler changes no entities itself and never calls SaveChangesAsync, so everything
 * after the lookups is left to DeprovisionAsync.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimDeleteUser;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class ScimDeleteUserCommandHandler
    : ICommandHandler<ScimDeleteUserCommand, Unit>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IMemberDeprovisioningService _deprovisioningService;

    public ScimDeleteUserCommandHandler(
        IdentityDbContext dbContext,
        IMemberDeprovisioningService deprovisioningService)
    {
        _dbContext = dbContext;
        _deprovisioningService = deprovisioningService;
    }

    public async Task<Unit> Handle(
        ScimDeleteUserCommand request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Unlike the organization query, this lookup filters only on organization and public id,
        // with no deleted-state condition.
        var member = await _dbContext.OrganizationMembers
            .FirstOrDefaultAsync(m => m.OrganizationId == organization.Id && m.PublicId == request.MemberPublicId, cancellationToken)
            ?? throw new NotFoundException("SCIM user not found.", "SCIM_USER_NOT_FOUND");

        // No user id is passed as the actor, so the source string is the only marker of where this
        // request came from.
        await _deprovisioningService.DeprovisionAsync(
            member.Id,
            actorUserId: null,
            source: "scim.delete",
            cancellationToken: cancellationToken);

        return Unit.Value;
    }
}
