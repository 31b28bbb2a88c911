/*
 * Removes a member from an organization after existence, self-removal and owner-protection checks,
 * then deletes the membership row and saves. The save comes before the security audit entry and
 * the events. A failure there propagates after the removal is already committed. Up to three
 * events are then published, each in its own try/catch. A failed publish is only logged, so it
 * cannot undo the removal or stop the events after it.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.RemoveMember;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Events;
using MediatR;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RemoveMemberCommandHandler : ICommandHandler<RemoveMemberCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ISecurityAuditService _auditService;
    private readonly ILogger<RemoveMemberCommandHandler> _logger;

    public RemoveMemberCommandHandler(
        IdentityDbContext dbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ISecurityAuditService auditService,
        ILogger<RemoveMemberCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _auditService = auditService;
        _logger = logger;
    }

    public async Task Handle(RemoveMemberCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Null when the requesting user has no membership in this organization. It is only read by
        // the owner check below, so a null caller is rejected only when the target is an owner.
        var callerMember = await _dbContext.OrganizationMembers
            .FirstOrDefaultAsync(m => m.OrganizationId == organization.Id && m.UserId == request.UserId, cancellationToken);

        // The User navigation is loaded here because its name, email and public id are read for
        // the events after the row is deleted.
        var member = await _dbContext.OrganizationMembers
            .Include(m => m.User)
            .FirstOrDefaultAsync(m => m.PublicId == request.MemberPublicId && m.OrganizationId == organization.Id, cancellationToken);

        if (member == null)
            throw new NotFoundException("Member not found.", "MEMBER_NOT_FOUND");

        // Self-removal is refused before any role check, even for owners.
        if (member.UserId == request.UserId)
            throw new ValidationException("You cannot remove yourself. Transfer ownership first.", "CANNOT_REMOVE_SELF");

        // Only owners can remove other owners
        if (member.Role == MemberRole.Owner && (callerMember is null || callerMember.Role != MemberRole.Owner))
            throw new ForbiddenException("Only owners can remove other owners.", "OWNER_ROLE_REQUIRED");

        // The count includes the target. With two owners the count is 2, so the removal goes ahead
        // and leaves one owner. With one owner the count is 1 and the removal is rejected.
        if (member.Role == MemberRole.Owner)
        {
            var ownerCount = await _dbContext.OrganizationMembers
                .CountAsync(m => m.OrganizationId == organization.Id && m.Role == MemberRole.Owner, cancellationToken);

            if (ownerCount <= 1)
                throw new ValidationException("Cannot remove the last owner.", "LAST_OWNER");
        }

        // These values are copied out before Remove and Save so the events do not depend on the
        // deleted entity. memberUserPublicId is the membership's PublicId, not the user's.
        // memberUserGuid falls back to Guid.Empty when User is null, and the display name falls
        // back from Name to Email to "Unknown".
        var memberUserPublicId = member.PublicId;
        var memberUserId = member.UserId;
        var memberUserGuid = member.User?.PublicId ?? Guid.Empty;
        var memberUserName = member.User?.Name ?? member.User?.Email ?? "Unknown";

        _dbContext.OrganizationMembers.Remove(member);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit call is outside any try. If it throws, the member stays removed and no events
        // are published.
        await _auditService.LogUserRemovedAsync(
            request.UserId, _currentUser.Email, organization.Id,
            memberUserId, null, cancellationToken);

        try
        {
            var actor = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                TeamLifecycleEvent.MemberRemoved(
                    organization.Id,
                    request.UserId,
                    actor,
                    memberUserPublicId,
                    memberUserName,
                    organization.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for team member removal");
        }

        try
        {
            await _publisher.Publish(new OrganizationMemberDeactivatedEvent
            {
                OrganizationId = organization.Id,
                UserId = memberUserId,
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish OrganizationMemberDeactivatedEvent for org {OrganizationId}", organization.Id);
        }

        // The revocation event needs the user's public id, so it is skipped when that id could not
        // be read. A failure here is logged only as a warning.
        if (memberUserGuid != Guid.Empty)
        {
            try
            {
                await _publisher.Publish(
                    new OrganizationMembershipRevokedEvent(memberUserGuid, organization.PublicId),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish OrganizationMembershipRevokedEvent for user {UserPublicId}", memberUserGuid);
            }
        }
    }
}
