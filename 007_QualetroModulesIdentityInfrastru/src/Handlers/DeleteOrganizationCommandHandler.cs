/*
 * Deletes an organization at its owner's request and then cleans up around it. It checks that the
 * organization exists and is not already deleted, that the caller is an Owner member, and that the
 * typed confirmation matches the name. It then captures member data, removes all memberships,
 * marks the organization deleted, writes an audit entry and commits everything in one save. Only
 * after that commit does it revoke sessions, evict the slug cache entry and publish
 * OrganizationDeletedEvent, so the deletion is already stored when these later steps run.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.DeleteOrganization;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class DeleteOrganizationCommandHandler : ICommandHandler<DeleteOrganizationCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;
    private readonly IOrganizationSlugLookupCache _slugLookupCache;
    private readonly IAuth0ManagementService _auth0;
    private readonly MediatR.IPublisher _publisher;
    private readonly ILogger<DeleteOrganizationCommandHandler> _logger;

    public DeleteOrganizationCommandHandler(
        IdentityDbContext dbContext,
        ISecurityAuditService auditService,
        IOrganizationSlugLookupCache slugLookupCache,
        IAuth0ManagementService auth0,
        MediatR.IPublisher publisher,
        ILogger<DeleteOrganizationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _auditService = auditService;
        _slugLookupCache = slugLookupCache;
        _auth0 = auth0;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task Handle(DeleteOrganizationCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        if (organization == null)
            throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        var member = await _dbContext.OrganizationMembers
            .FirstOrDefaultAsync(m => m.OrganizationId == organization.Id && m.UserId == request.UserId, cancellationToken);

        // A caller with no membership and a member with any role other than Owner get the same
        // INSUFFICIENT_PERMISSIONS error.
        if (member == null || member.Role != MemberRole.Owner)
            throw new ForbiddenException("You do not have permission to delete this organization.", "INSUFFICIENT_PERMISSIONS");

        // The comparison ignores case but not spaces, so "acme corp" confirms "Acme Corp" while
        // "Acme Corp " is rejected.
        if (!string.Equals(request.ConfirmationName, organization.Name, StringComparison.OrdinalIgnoreCase))
            throw new ValidationException("Confirmation name does not match the organization name.", "CONFIRMATION_MISMATCH");

        // Snapshot members before removing them — we need their
        // Auth0 ids / external PublicIds to revoke sessions and broadcast.
        var members = await _dbContext.OrganizationMembers
            .Include(m => m.User)
            .Where(m => m.OrganizationId == organization.Id)
            .ToListAsync(cancellationToken);
        // Blank ids and ids starting with "scim|" are left out of session revocation. Those
        // members are still included in affectedUserPublicIds for the event.
        var auth0Ids = members
            .Select(m => m.User.Auth0Id)
            .Where(id => !string.IsNullOrWhiteSpace(id) && !id.StartsWith("scim|"))
            .ToList();
        var affectedUserPublicIds = members.Select(m => m.User.PublicId).ToList();

        // The membership removals and the organization's delete belong to the same unit of work,
        // so both are written by the single save below or neither is.
        _dbContext.OrganizationMembers.RemoveRange(members);

        organization.Delete(request.UserId);

        // The actor is logged as the requesting user's id in text form, and the target as the
        // organization's public id.
        await _auditService.LogAsync(
            eventType: "org.deleted",
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "Organization",
            targetEntityId: organization.PublicId.ToString(),
            details: $"Organization '{organization.Name}' deleted",
            cancellationToken: cancellationToken);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Best-effort cleanup of dependent infrastructure. Each call can fail
        // independently without rolling back the soft-delete.
        foreach (var auth0Id in auth0Ids)
        {
            // Each revoke has its own try block, so a failure for one id is logged and the loop
            // moves on to the next.
            try { await _auth0.RevokeUserSessionsAsync(auth0Id, cancellationToken); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Auth0 session revoke failed for {Auth0Id}; org-delete continues.", auth0Id);
            }
        }

        // The slug is still readable from the in-memory organization entity after the save.
        _slugLookupCache.Evict(organization.Slug);

        // Best-effort realtime broadcast.
        try
        {
            // The event carries the public ids captured before removal, because the membership
            // rows are gone by this point.
            await _publisher.Publish(
                new OrganizationDeletedEvent(organization.PublicId, affectedUserPublicIds),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to publish OrganizationDeletedEvent for {OrgPublicId}; clients will rediscover via the next API call.",
                organization.PublicId);
        }
    }
}
