/*
 * Revokes an organization invite found by its public ID, within the organization given by that
 * organization's own public ID. Both lookups are tracked, but only the invite is changed. A single
 * SaveChangesAsync stores its Revoke and SetModified changes.
 */
using Qualetro.Modules.Identity.Application.Commands.RevokeInvite;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RevokeInviteCommandHandler : ICommandHandler<RevokeInviteCommand>
{
    private readonly IdentityDbContext _dbContext;

    public RevokeInviteCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    public async Task Handle(RevokeInviteCommand request, CancellationToken cancellationToken)
    {
        // First get the organization by public ID
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // The match uses OrganizationId as well as PublicId, so an invite public ID from a
        // different organization gives INVITE_NOT_FOUND.
        var invite = await _dbContext.OrganizationInvites
            .FirstOrDefaultAsync(i => i.PublicId == request.InvitePublicId && i.OrganizationId == organization.Id, cancellationToken);

        if (invite is null)
        {
            throw new NotFoundException("Invite not found.", "INVITE_NOT_FOUND");
        }

        invite.Revoke();
        invite.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
