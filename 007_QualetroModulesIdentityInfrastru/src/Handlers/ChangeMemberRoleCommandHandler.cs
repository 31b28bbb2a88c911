/*
 * Changes an organization member's built-in role. It loads the organization by public id, then the
 * caller's membership and the target membership, which includes the user for naming. A chain of
 * checks can reject the request with a not-found, validation or forbidden exception. Once the
 * checks pass, it mutates the member, saves, and then writes a security audit entry. Only after
 * that does it publish a lifecycle event. The audit call is not caught, so its exception reaches
 * the caller after the save; a failure to publish the event is only logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.ChangeMemberRole;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles changing a member's role within an organization.
/// Only owners can elevate to owner role. Cannot demote the last owner.
/// </summary>
public class ChangeMemberRoleCommandHandler : ICommandHandler<ChangeMemberRoleCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Receives the actor, organization, target and lowercased old and new role names after each
    /// successful save.
    /// </summary>
    private readonly ISecurityAuditService _auditService;
    private readonly ILogger<ChangeMemberRoleCommandHandler> _logger;

    public ChangeMemberRoleCommandHandler(
        IdentityDbContext dbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ISecurityAuditService auditService,
        ILogger<ChangeMemberRoleCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _auditService = auditService;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order: existence, then self-change, then the Custom role, then owner
    /// permission, then the last-owner rule. A request can fail several checks but only ever sees
    /// the first error.
    /// </summary>
    public async Task Handle(ChangeMemberRoleCommand request, CancellationToken cancellationToken)
    {
        // Find the organization
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Requesting user's membership (to check if caller is owner)
        var requestingMembership = await _dbContext.OrganizationMembers
            .FirstOrDefaultAsync(
                m => m.OrganizationId == organization.Id && m.UserId == request.UserId,
                cancellationToken);

        // Find target member
        var memberToUpdate = await _dbContext.OrganizationMembers
            .Include(m => m.User)
            .FirstOrDefaultAsync(
                m => m.PublicId == request.MemberPublicId
                     && m.OrganizationId == organization.Id,
                cancellationToken);

        if (memberToUpdate is null)
        {
            throw new NotFoundException("Member not found.", "MEMBER_NOT_FOUND");
        }

        // Cannot change own role
        if (memberToUpdate.UserId == request.UserId)
        {
            // This check runs only after the target is known to exist, so a missing member reports
            // MEMBER_NOT_FOUND rather than this error.
            throw new ValidationException(
                "You cannot change your own role.",
                "CANNOT_CHANGE_OWN_ROLE");
        }

        // Cannot assign Custom role via this endpoint
        if (request.NewRole == Qualetro.Shared.Authorization.MemberRole.Custom)
        {
            throw new ValidationException(
                "Custom roles must be assigned via the assign-role endpoint.",
                "USE_ASSIGN_CUSTOM_ROLE");
        }

        // Only owners can elevate to owner
        if (request.NewRole == Qualetro.Shared.Authorization.MemberRole.Owner
            || memberToUpdate.Role == Qualetro.Shared.Authorization.MemberRole.Owner)
        {
            // A caller with no membership in this organization has a null requestingMembership,
            // which never equals Owner, so that caller is forbidden. For example, an Admin
            // demoting an Owner to Member is rejected here before the owner count is read.
            if (requestingMembership?.Role != Qualetro.Shared.Authorization.MemberRole.Owner)
            {
                throw new ForbiddenException(
                    "Only owners can change owner roles.",
                    "OWNER_ROLE_REQUIRED");
            }
        }

        // Cannot demote the last owner
        if (memberToUpdate.Role == Qualetro.Shared.Authorization.MemberRole.Owner
            && request.NewRole != Qualetro.Shared.Authorization.MemberRole.Owner)
        {
            // The target is still an Owner at this point, so the count includes it. With two
            // owners the count is 2 and the demotion goes ahead; with one the count is 1 and it
            // fails.
            var ownerCount = await _dbContext.OrganizationMembers
                .CountAsync(
                    m => m.OrganizationId == organization.Id
                         && m.Role == Qualetro.Shared.Authorization.MemberRole.Owner,
                    cancellationToken);

            if (ownerCount <= 1)
            {
                throw new ValidationException(
                    "Cannot demote the last owner.",
                    "LAST_OWNER");
            }
        }

        // Track old role before mutation
        var oldRole = memberToUpdate.Role;

        // oldRole was captured just above, before this call, so the audit entry and the event
        // report the role the member had.
        memberToUpdate.ChangeRole(request.NewRole);
        // Records the acting user's id as the modifier.
        memberToUpdate.SetModified(request.UserId);

        // The audit and event steps below run only after this save succeeds.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Log security audit for role change
        await _auditService.LogUserRoleChangedAsync(
            actorUserId: request.UserId,
            actorEmail: _currentUser.Email,
            organizationId: organization.Id,
            targetUserId: memberToUpdate.UserId,
            oldRole: oldRole.ToString().ToLowerInvariant(),
            newRole: request.NewRole.ToString().ToLowerInvariant(),
            ipAddress: null,
            cancellationToken: cancellationToken);

        // Publish lifecycle event — role changed
        try
        {
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // User was loaded through Include; the null-conditionals fall back to the email, then
            // "Unknown", if the user or the name is absent.
            var targetMemberName = memberToUpdate.User?.Name ?? memberToUpdate.User?.Email ?? "Unknown";
            await _publisher.Publish(TeamLifecycleEvent.RoleChanged(
                organizationId: organization.Id,
                actorUserId: request.UserId,
                actorName: actorName,
                targetUserPublicId: memberToUpdate.PublicId,
                targetUserName: targetMemberName,
                oldRole: oldRole.ToString().ToLowerInvariant(),
                newRole: request.NewRole.ToString().ToLowerInvariant(),
                organizationName: organization.Name), cancellationToken);
        }
        catch (Exception ex)
        {
            // The role change and the audit entry are already done, so a failure to publish is
            // logged and the command still succeeds.
            _logger.LogError(ex, "Failed to publish lifecycle event for team role change");
        }
    }
}
