/*
 * Creates a pending invite for an email address to join an organization. Before creating it, the
 * handler checks that the organization exists and that the billing seat limit allows another seat.
 * It also checks that the address is neither a member nor already invited, and that a Custom role
 * names a custom role of this organization. The invite is saved first, and the audit entry,
 * lifecycle event and invite email all follow that save. Only the event publish is guarded, so a
 * failure there is logged while the invite still stands.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.CreateInvite;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Events;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handler for creating organization invites.
/// Queues invite email and raises TeamLifecycleEvent for webhook notifications.
/// </summary>
public class CreateInviteCommandHandler : ICommandHandler<CreateInviteCommand, InviteDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IPublisher _publisher;
    /// <summary>
    /// Billing module asked to check the "users" limit against the current seat count before any
    /// invite-specific validation.
    /// </summary>
    private readonly IBillingModule _billing;
    private readonly INotificationsModule _notifications;
    private readonly ISecurityAuditService _auditService;
    private readonly ILogger<CreateInviteCommandHandler> _logger;

    public CreateInviteCommandHandler(
        IdentityDbContext dbContext,
        IPublisher publisher,
        IBillingModule billing,
        INotificationsModule notifications,
        ISecurityAuditService auditService,
        ILogger<CreateInviteCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _billing = billing;
        _notifications = notifications;
        _auditService = auditService;
        _logger = logger;
    }

    public async Task<InviteDto> Handle(CreateInviteCommand request, CancellationToken cancellationToken)
    {
        // 1. Verify organization exists
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // 2. Enforce seat limit — count current members + pending invites
        var currentMemberCount = await _dbContext.OrganizationMembers
            .CountAsync(m => m.OrganizationId == organization.Id, cancellationToken);
        // Pending invites count as seats alongside members, so outstanding invites cannot be used
        // to exceed the limit; invites in any other status are not counted.
        var pendingInviteCount = await _dbContext.OrganizationInvites
            .CountAsync(i => i.OrganizationId == organization.Id && i.Status == InviteStatus.Pending, cancellationToken);
        // For example, 4 members and 2 pending invites give 6; the invite about to be created is
        // not part of this number.
        var currentSeatCount = currentMemberCount + pendingInviteCount;

        await _billing.CheckLimitAsync(organization.Id, "users", currentSeatCount, cancellationToken);

        // 3. Normalize email
        var email = request.Email.ToLowerInvariant().Trim();

        // 4. Check if email is already a member of this organization
        var existingUser = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Email == email, cancellationToken);

        // The user lookup compares the lowercased, trimmed address, so it matches only stored
        // emails in that form; when no user has it, only the pending-invite check below applies.
        if (existingUser is not null)
        {
            var isMember = await _dbContext.OrganizationMembers
                .AnyAsync(m => m.OrganizationId == organization.Id && m.UserId == existingUser.Id, cancellationToken);

            if (isMember)
            {
                throw new ConflictException(
                    "User is already a member of this organization.",
                    "ALREADY_MEMBER");
            }
        }

        // 5. Check for existing pending invite with same email
        var hasPendingInvite = await _dbContext.OrganizationInvites
            .AnyAsync(i => i.OrganizationId == organization.Id
                          && i.Email == email
                          && i.Status == InviteStatus.Pending, cancellationToken);

        if (hasPendingInvite)
        {
            throw new ConflictException(
                "An invite for this email is already pending.",
                "INVITE_ALREADY_EXISTS");
        }

        // 6. Get inviter name for email and event
        var inviter = await _dbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == request.InvitedByUserId)
            .Select(u => u.Name ?? u.Email)
            .FirstOrDefaultAsync(cancellationToken);

        // 7. Resolve custom role (when Role == Custom)
        long? customRoleId = null;
        // Both values stay null for non-Custom roles, so the invite carries no custom role and the
        // label falls back to the enum name.
        string? customRoleName = null;

        if (request.Role == MemberRole.Custom)
        {
            if (!request.CustomRolePublicId.HasValue)
                throw new ValidationException("CustomRoleId is required when role is Custom.", "CUSTOM_ROLE_REQUIRED");

            // The lookup is scoped to this organization and excludes deleted roles, so an id from
            // another organization or a deleted role gives CUSTOM_ROLE_NOT_FOUND.
            var customRole = await _dbContext.CustomRoles
                .FirstOrDefaultAsync(r => r.PublicId == request.CustomRolePublicId.Value
                    && r.OrganizationId == organization.Id
                    && !r.IsDeleted, cancellationToken);

            if (customRole is null)
                throw new NotFoundException("Custom role not found.", "CUSTOM_ROLE_NOT_FOUND");

            customRoleId = customRole.Id;
            customRoleName = customRole.Name;
        }

        // 8. Create invite — use full email for transactional (must reach the user)
        var invite = OrganizationInvite.Create(
            organization.Id,
            email,
            request.Role,
            request.InvitedByUserId,
            expirationDays: 7,
            customRoleId: customRoleId);

        invite.SetCreated(request.InvitedByUserId);
        _dbContext.OrganizationInvites.Add(invite);
        // The invite is persisted before any side effect, and the later steps use its PublicId and
        // Token.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // 9. Audit
        var roleLabel = customRoleName ?? request.Role.ToString().ToLowerInvariant();
        // The audit and the email use roleLabel, which is the custom role's name when one was
        // resolved and otherwise the lowercased enum name.
        await _auditService.LogUserInvitedAsync(
            request.InvitedByUserId, null,
            organization.Id, email, roleLabel, null,
            cancellationToken: cancellationToken);

        // 10. Raise lifecycle event for webhook notifications (wrapped in try-catch)
        try
        {
            // The event always carries the lowercased enum name, so a custom-role invite reports
            // "custom" here rather than the role's name; a missing inviter becomes "Unknown".
            var lifecycleEvent = TeamLifecycleEvent.MemberInvited(
                organization.Id,
                request.InvitedByUserId,
                inviter ?? "Unknown",
                invite.PublicId,    // ← public Guid, not internal Id
                email,
                request.Role.ToString().ToLowerInvariant(),
                organization.Name);

            // Any exception from publishing is caught below, so the request still succeeds and the
            // invite email is still queued.
            await _publisher.Publish(lifecycleEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for team member invite");
            // Don't rethrow — invite is already saved
        }

        // 11. Queue invite email
        await _notifications.SendOrgInviteAsync(
            email,
            invite.Token,
            organization.Name,
            inviter ?? "A teammate",
            roleLabel,
            cancellationToken);

        // The inviter name may be null when the inviting user was not found. The custom role
        // public id is echoed only when a custom role was resolved.
        return new InviteDto(
            invite.PublicId,
            invite.Email,
            invite.Role,
            invite.Status,
            invite.ExpiresAt,
            invite.CreatedAt,
            inviter,
            customRoleId.HasValue ? request.CustomRolePublicId : null,
            customRoleName);
    }
}
