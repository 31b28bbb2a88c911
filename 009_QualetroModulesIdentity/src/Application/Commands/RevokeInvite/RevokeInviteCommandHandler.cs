/*
 * Marks an invitation revoked after finding it by the invite's public id and its organization's
 * public id together, then saves the change.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Identity.Application.Common.Interfaces;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Application.Commands.RevokeInvite;

public sealed class RevokeInviteCommandHandler(IIdentityDbContext context) : IRequestHandler<RevokeInviteCommand>
{
    public async Task Handle(RevokeInviteCommand request, CancellationToken cancellationToken)
    {
        OrganizationInvite? invite = await context.OrganizationInvites
            .FirstOrDefaultAsync(
                i => i.PublicId == request.InvitePublicId
                    && i.Organization.PublicId == request.OrganizationPublicId,
                cancellationToken);

        // An invite issued by another organization throws the same NotFoundException as an unknown
        // id. An already revoked invite is matched again, so a repeat succeeds.
        if (invite is null)
        {
            throw new NotFoundException(nameof(OrganizationInvite), request.InvitePublicId);
        }

        invite.IsRevoked = true;
        await context.SaveChangesAsync(cancellationToken);
    }
}
