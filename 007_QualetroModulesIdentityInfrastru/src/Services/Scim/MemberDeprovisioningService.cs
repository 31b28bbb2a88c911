/*
 * Deactivates an organization member, revokes the API keys that member created in that
 * organization, and then revokes the member's Auth0 sessions, writes an audit record and publishes
 * a deactivation event. ReactivateAsync reverses only the membership flag and leaves revoked keys
 * as they are. Both methods load the member by its numeric id, return quietly when there is
 * nothing to change, and save local state before making any outside call. Failures in the session
 * revocation or in event publishing are logged and never undo the saved changes.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

public class MemberDeprovisioningService : IMemberDeprovisioningService
{
    private readonly IdentityDbContext _dbContext;
    private readonly IAuth0ManagementService _auth0;
    private readonly ISecurityAuditService _auditService;
    private readonly IPublisher _publisher;
    private readonly ILogger<MemberDeprovisioningService> _logger;

    public MemberDeprovisioningService(
        IdentityDbContext dbContext,
        IAuth0ManagementService auth0,
        ISecurityAuditService auditService,
        IPublisher publisher,
        ILogger<MemberDeprovisioningService> logger)
    {
        _dbContext = dbContext;
        _auth0 = auth0;
        _auditService = auditService;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task DeprovisionAsync(long organizationMemberId, long? actorUserId, string source, CancellationToken cancellationToken)
    {
        // The User navigation is loaded here because the Auth0 check further down reads
        // member.User.Auth0Id.
        var member = await _dbContext.OrganizationMembers
            .Include(m => m.User)
            .FirstOrDefaultAsync(m => m.Id == organizationMemberId, cancellationToken);

        if (member is null)
        {
            _logger.LogWarning("Deprovisioning skipped: OrganizationMember {Id} not found", organizationMemberId);
            return;
        }

        // Returning here also skips the audit record and the event, so a repeated deprovision call
        // has no side effects.
        if (!member.IsActive)
        {
            // Already deprovisioned — idempotency.
            return;
        }

        // SetModified is only called when a real user acted, so a system-driven call leaves the
        // modified-by data unchanged.
        member.Deactivate(actorUserId);
        if (actorUserId.HasValue)
            member.SetModified(actorUserId);

        // IgnoreQueryFilters bypasses any global filters on ApiKeys. The match therefore rests
        // only on these explicit conditions: same organization, created by this user, and neither
        // revoked nor deleted.
        var apiKeys = await _dbContext.ApiKeys
            .IgnoreQueryFilters()
            .Where(k =>
                k.OrganizationId == member.OrganizationId &&
                k.CreatedByUserId == member.UserId &&
                !k.IsRevoked &&
                !k.IsDeleted)
            .ToListAsync(cancellationToken);

        foreach (var key in apiKeys)
        {
            key.Revoke();
            if (actorUserId.HasValue)
                key.SetModified(actorUserId);
        }

        // One save commits the member deactivation and every key revocation together.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Revoke Auth0 sessions AFTER local state is committed so a failing
        // Auth0 call never leaves the local state dirty.
        if (!string.IsNullOrWhiteSpace(member.User.Auth0Id) &&
            !member.User.Auth0Id.StartsWith("scim|"))
        {
            try
            {
                await _auth0.RevokeUserSessionsAsync(member.User.Auth0Id, cancellationToken);
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the audit record and the event below still run.
                _logger.LogWarning(ex,
                    "Auth0 session revoke failed for user {UserId}; deprovisioning continues.",
                    member.UserId);
            }
        }

        // Actor is the acting user id as text, or the source string when there is none. For
        // example, source "scim" with two revoked keys gives the details "via scim; disabled 2 api
        // key(s)".
        await _auditService.LogAsync(
            eventType: "scim.user_deprovisioned",
            action: "success",
            actor: actorUserId?.ToString() ?? source,
            actorEmail: null,
            actorIpAddress: null,
            userAgent: null,
            organizationId: member.OrganizationId,
            targetUserId: null,
            targetEntityType: "OrganizationMember",
            targetEntityId: member.PublicId.ToString(),
            details: $"via {source}; disabled {apiKeys.Count} api key(s)",
            failureReason: null,
            cancellationToken: cancellationToken);

        // By this point the member is saved and audited, so a publish failure is only logged and
        // never surfaces to the caller.
        try
        {
            await _publisher.Publish(new OrganizationMemberDeactivatedEvent
            {
                OrganizationId = member.OrganizationId,
                UserId = member.UserId,
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to publish OrganizationMemberDeactivatedEvent for org {OrganizationId}",
                member.OrganizationId);
        }
    }

    /// <summary>
    /// Unlike deprovisioning, this takes no source argument and falls back to the literal "scim" as
    /// the audit actor.
    /// </summary>
    public async Task ReactivateAsync(long organizationMemberId, long? actorUserId, CancellationToken cancellationToken)
    {
        var member = await _dbContext.OrganizationMembers
            .FirstOrDefaultAsync(m => m.Id == organizationMemberId, cancellationToken);

        // A missing or already active member returns without a log entry or an audit record.
        if (member is null || member.IsActive)
            return;

        member.Reactivate();
        if (actorUserId.HasValue)
            member.SetModified(actorUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditService.LogAsync(
            eventType: "scim.user_reactivated",
            action: "success",
            actor: actorUserId?.ToString() ?? "scim",
            actorEmail: null,
            actorIpAddress: null,
            userAgent: null,
            organizationId: member.OrganizationId,
            targetUserId: null,
            targetEntityType: "OrganizationMember",
            targetEntityId: member.PublicId.ToString(),
            details: null,
            failureReason: null,
            cancellationToken: cancellationToken);

        // The activated event is published only when the member has an ActivatedAt value after
        // Reactivate().
        if (member.ActivatedAt.HasValue)
        {
            try
            {
                await _publisher.Publish(new OrganizationMemberActivatedEvent
                {
                    OrganizationId = member.OrganizationId,
                    UserId = member.UserId,
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to publish OrganizationMemberActivatedEvent for org {OrganizationId}",
                    member.OrganizationId);
            }
        }
    }
}
