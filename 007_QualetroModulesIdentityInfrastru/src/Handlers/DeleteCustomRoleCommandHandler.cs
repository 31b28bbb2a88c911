/*
 * Deletes an organization's custom role. Every member who holds that role is first moved back to
 * the built-in Member role, and the member and role changes are committed together in one
 * SaveChangesAsync call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.DeleteCustomRole;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class DeleteCustomRoleCommandHandler : ICommandHandler<DeleteCustomRoleCommand>
{
    private readonly IdentityDbContext _dbContext;

    public DeleteCustomRoleCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteCustomRoleCommand request, CancellationToken cancellationToken)
    {
        // The lookup is limited to the request's organization and skips roles already marked
        // deleted, so deleting the same role twice gives CUSTOM_ROLE_NOT_FOUND.
        var customRole = await _dbContext.CustomRoles
            .FirstOrDefaultAsync(r => r.PublicId == request.PublicId
                && r.OrganizationId == request.OrganizationId
                && !r.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Custom role not found.", "CUSTOM_ROLE_NOT_FOUND");

        // Reset members to plain Member before deleting the role.
        var affectedMembers = await _dbContext.OrganizationMembers
            .Where(m => m.CustomRoleId == customRole.Id)
            .ToListAsync(cancellationToken);

        foreach (var member in affectedMembers)
        {
            member.ChangeRole(Shared.Authorization.MemberRole.Member);
            member.SetModified(request.UserId);
        }

        // The member and role changes are only tracked until the save below, so a failed save
        // leaves both the members and the role unchanged.
        customRole.Delete(request.UserId);
        customRole.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
