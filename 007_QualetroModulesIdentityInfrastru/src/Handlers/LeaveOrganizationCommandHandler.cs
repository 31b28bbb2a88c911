/*
 * Removes a user's membership from the current user's organization. It blocks the removal when
 * that user is the only owner and other members remain. When the leaving user was the last member,
 * the organization is soft-deleted in the same save. After the save it writes a security audit
 * entry. It then publishes two events, each in its own try block, so a publish failure is logged
 * and does not undo the committed removal.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.LeaveOrganization;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Events;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class LeaveOrganizationCommandHandler
    : ICommandHandler<LeaveOrganizationCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ISecurityAuditService _auditService;
    private readonly ILogger<LeaveOrganizationCommandHandler> _logger;

    public LeaveOrganizationCommandHandler(
        IdentityDbContext dbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ISecurityAuditService auditService,
        ILogger<LeaveOrganizationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _auditService = auditService;
        _logger = logger;
    }

    public async Task Handle(LeaveOrganizationCommand request, CancellationToken cancellationToken)
    {
        // The organization comes from the current user's context. The command supplies only the
        // user id of the member who leaves.
        var orgId = _currentUser.GetRequiredOrganizationId();

        // Members is eagerly loaded because the membership lookup, the counts and the removal all
        // work on this in-memory collection. Soft-deleted organizations are treated as not found.
        var organization = await _dbContext.Organizations
            .Include(o => o.Members)
            .FirstOrDefaultAsync(o => o.Id == orgId && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        var member = organization.Members.FirstOrDefault(m => m.UserId == request.UserId)
            ?? throw new NotFoundException("Membership not found.", "MEMBERSHIP_NOT_FOUND");

        // The count is taken before Remove. It drives both the last-member soft delete and the
        // audit wording.
        var totalMembers = organization.Members.Count;

        // Guard: cannot leave if you're the sole owner but other members exist
        if (member.IsOwner && totalMembers > 1)
        {
            // Owners are counted by role. With 3 members and one owner leaving, ownerCount is 1
            // and the request is rejected. With two owners it passes. A lone owner who is the only
            // member skips this check and can leave.
            var ownerCount = organization.Members.Count(m => m.Role == Qualetro.Shared.Authorization.MemberRole.Owner);
            if (ownerCount <= 1)
            {
                throw new ValidationException(
                    "You are the sole owner. Transfer ownership to another member before leaving.",
                    "SOLE_OWNER_CANNOT_LEAVE");
            }
        }

        // These values are captured before the member row is removed, for use in the audit entry
        // and the events.
        var memberPublicId = member.PublicId;
        var userName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";

        _dbContext.OrganizationMembers.Remove(member);

        // If this was the last member, soft-delete the organization
        if (totalMembers == 1)
        {
            // The soft delete and the member removal are persisted together by the single
            // SaveChangesAsync below.
            organization.Delete(request.UserId);
            _logger.LogInformation("Last member left organization {OrgId}, soft-deleting", orgId);
        }

        // The audit call is not wrapped in a try block. If it throws, the exception propagates
        // even though the removal is already saved.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Audit
        await _auditService.LogAsync(
            "user.left",
            "success",
            request.UserId.ToString(),
            actorIpAddress: null,
            userAgent: null,
            organizationId: orgId,
            targetUserId: request.UserId,
            targetEntityType: nameof(OrganizationMember),
            targetEntityId: memberPublicId.ToString(),
            details: totalMembers == 1
                ? $"Last member '{userName}' left, organization '{organization.Name}' soft-deleted"
                : $"Member '{userName}' left organization '{organization.Name}'",
            cancellationToken: cancellationToken);

        // Publish lifecycle event for notifications
        try
        {
            // Publish errors are logged and swallowed, so the leave still succeeds for the caller.
            await _publisher.Publish(
                TeamLifecycleEvent.MemberRemoved(
                    orgId,
                    request.UserId,
                    userName,
                    memberPublicId,
                    userName,
                    organization.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for member leaving organization");
        }

        // Notify other modules that the membership is no longer active
        try
        {
            // This publish sits in a separate try block, so it is still attempted when the
            // lifecycle event fails.
            await _publisher.Publish(
                new OrganizationMemberDeactivatedEvent
                {
                    OrganizationId = orgId,
                    UserId = request.UserId
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish OrganizationMemberDeactivatedEvent for org {OrganizationId}", orgId);
        }
    }
}
