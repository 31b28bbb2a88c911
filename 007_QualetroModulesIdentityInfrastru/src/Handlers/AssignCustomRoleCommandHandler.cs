/*
 * Replaces an organization member's role with a custom role defined in the same organization and
 * records the change in the security audit log. Handle looks up the non-deleted role and the
 * member, both scoped to request.OrganizationId. It refuses changes to the caller's own membership
 * and to owners, then saves before writing the audit entry.
 */
using MediatR;

using Qualetro.Modules.Identity.Application.Commands.AssignCustomRole;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Authorization;

using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class AssignCustomRoleCommandHandler : ICommandHandler<AssignCustomRoleCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public AssignCustomRoleCommandHandler(
        IdentityDbContext dbContext,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task Handle(AssignCustomRoleCommand request, CancellationToken cancellationToken)
    {
        var customRole = await _dbContext.CustomRoles
            .FirstOrDefaultAsync(r =>
                r.PublicId == request.CustomRolePublicId
                && r.OrganizationId == request.OrganizationId
                && !r.IsDeleted,
                cancellationToken);

        if (customRole is null)
            throw new NotFoundException("Custom role not found.", "CUSTOM_ROLE_NOT_FOUND");

        var member = await _dbContext.OrganizationMembers
            .FirstOrDefaultAsync(m =>
                m.PublicId == request.MemberPublicId
                && m.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (member is null)
            throw new NotFoundException("Member not found.", "MEMBER_NOT_FOUND");

        // Compares internal user ids, so a caller cannot give themselves a custom role even by
        // passing a valid member public id.
        if (member.UserId == request.UserId)
            throw new ValidationException("You cannot change your own role.", "CANNOT_CHANGE_OWN_ROLE");

        if (member.Role == MemberRole.Owner)
            throw new ValidationException("Owner role cannot be replaced by a custom role.", "CANNOT_REPLACE_OWNER");

        // Captured before AssignCustomRole changes the member, so the audit entry shows the old
        // value.
        var previousRole = member.Role;
        member.AssignCustomRole(customRole.Id);
        member.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Runs only after a successful save. The previous role is logged as its lowercase enum
        // name, for example MemberRole.Member becomes "member", while the new role is logged by
        // the custom role's Name.
        await _auditService.LogUserRoleChangedAsync(
            request.UserId, null,
            request.OrganizationId,
            member.UserId,
            previousRole.ToString().ToLowerInvariant(), customRole.Name,
            null,
            cancellationToken);
    }
}
