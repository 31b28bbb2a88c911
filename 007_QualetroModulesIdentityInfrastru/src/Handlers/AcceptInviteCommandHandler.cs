/*
 * Accepts an organization invite for the calling user by turning a pending invite into an
 * organization membership. Handle finds the invite by token, then checks the invite's state, that
 * the user exists, that the user has no current organization and that the email matches. It then
 * marks the invite accepted and writes a new member in one SaveChangesAsync call. A unique-index
 * clash on that save counts as a parallel accept when the existing membership is in the same
 * organization. After the save, failures in the event publish or the Auth0 update are only logged,
 * so the caller still gets the organization DTO.
 */
using MediatR;

using Qualetro.Modules.Identity.Application.Commands.AcceptInvite;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Events;
using Qualetro.Shared.Authorization;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class AcceptInviteCommandHandler : ICommandHandler<AcceptInviteCommand, OrganizationDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly IAuth0ManagementService _auth0;
    private readonly ILogger<AcceptInviteCommandHandler> _logger;

    public AcceptInviteCommandHandler(
        IdentityDbContext dbContext,
        IPublisher publisher,
        IAuth0ManagementService auth0,
        ILogger<AcceptInviteCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _auth0 = auth0;
        _logger = logger;
    }

    public async Task<OrganizationDto> Handle(
        AcceptInviteCommand request,
        CancellationToken cancellationToken)
    {
        // Query filters are bypassed, so the organization's IsDeleted flag is checked explicitly.
        // An invite to a deleted organization therefore reports INVITE_NOT_FOUND. The organization
        // is included because it feeds the returned DTO and the Auth0 metadata.
        var invite = await _dbContext.OrganizationInvites
            .IgnoreQueryFilters()
            .Include(i => i.Organization)
            .FirstOrDefaultAsync(i => i.Token == request.Token && !i.Organization.IsDeleted, cancellationToken);

        if (invite is null)
            throw new NotFoundException("Invite not found.", "INVITE_NOT_FOUND");

        // Expiry is tested first so an expired invite reports INVITE_EXPIRED; any other state that
        // cannot be accepted names its status in the message.
        if (!invite.CanBeAccepted)
        {
            if (invite.IsExpired)
                throw new ValidationException("Invite has expired.", "INVITE_EXPIRED");

            throw new ValidationException($"Invite cannot be accepted in status {invite.Status}.", "INVITE_INVALID_STATUS");
        }

        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        if (user is null)
            throw new NotFoundException("User not found.", "USER_NOT_FOUND");

        // A user may belong to at most one live organization: any membership whose organization is
        // not deleted blocks the accept, before the email is even compared.
        var hasAnyMembership = await _dbContext.OrganizationMembers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .AnyAsync(m => m.UserId == request.UserId && !m.Organization.IsDeleted, cancellationToken);

        if (hasAnyMembership)
        {
            throw new ConflictException(
                "User already belongs to an organization. Leave your current organization first.",
                "USER_ALREADY_HAS_ORGANIZATION");
        }

        if (!user.Email.Equals(invite.Email, StringComparison.OrdinalIgnoreCase))
        {
            throw new ForbiddenException("This invite is for a different email address.", "EMAIL_MISMATCH");
        }

        // Unlike the check above, this one ignores the organization's deleted state and is limited
        // to the invite's organization.
        var alreadyMember = await _dbContext.OrganizationMembers
            .IgnoreQueryFilters()
            .AnyAsync(m => m.OrganizationId == invite.OrganizationId && m.UserId == user.Id, cancellationToken);

        if (alreadyMember)
            throw new ConflictException("You are already a member of this organization.", "ALREADY_MEMBER");

        // The invite change stays pending until the single save below, so it is written together
        // with the new member.
        invite.Accept();
        invite.SetModified(request.UserId);

        var memberRole = invite.Role;
        var memberCustomRoleId = invite.CustomRoleId;

        // If the invite names a custom role that has since been deleted, the member falls back to
        // the plain Member role with no custom role id.
        if (memberRole == MemberRole.Custom && memberCustomRoleId.HasValue)
        {
            var roleStillExists = await _dbContext.CustomRoles
                .IgnoreQueryFilters()
                .AnyAsync(r => r.Id == memberCustomRoleId.Value && !r.IsDeleted, cancellationToken);

            if (!roleStillExists)
            {
                memberRole = MemberRole.Member;
                memberCustomRoleId = null;
            }
        }

        // Create takes only the base role; the custom role id is attached afterwards, and only if
        // it survived the fallback above.
        var member = OrganizationMember.Create(invite.OrganizationId, user.Id, memberRole);
        if (memberRole == MemberRole.Custom && memberCustomRoleId.HasValue)
            member.AssignCustomRole(memberCustomRoleId.Value);
        member.SetCreated(request.UserId);

        _dbContext.OrganizationMembers.Add(member);

        var membershipAlreadyExisted = false;
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // The failed save leaves the new member and the changed invite tracked; clearing the
            // tracker stops a later save on this context from retrying them.
            _dbContext.ChangeTracker.Clear();

            // Looks up the user's membership in any organization. A different organization means
            // another membership won the race, while the same organization means this invite was
            // accepted twice at once. No row means the clash had some other cause, so the original
            // exception is rethrown.
            var existing = await _dbContext.OrganizationMembers
                .AsNoTracking()
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(m => m.UserId == user.Id, cancellationToken);

            if (existing is null)
                throw;

            if (existing.OrganizationId != invite.OrganizationId)
            {
                throw new ConflictException(
                    "User already belongs to an organization. Leave your current organization first.",
                    "USER_ALREADY_HAS_ORGANIZATION");
            }

            membershipAlreadyExisted = true;

            _logger.LogInformation(
                "Concurrent invite accept for org {OrganizationId}: membership already created by a parallel request",
                invite.OrganizationId);
        }

        var org = invite.Organization;

        // Publish the member-activated event only when this request created the
        // membership, so it is not emitted twice on the concurrent-accept path.
        if (!membershipAlreadyExisted)
        {
            try
            {
                // A publish failure is logged and swallowed because the membership is already
                // saved; the Auth0 update still runs afterwards.
                await _publisher.Publish(new OrganizationMemberActivatedEvent
                {
                    OrganizationId = invite.OrganizationId,
                    UserId = user.Id
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to publish OrganizationMemberActivatedEvent for org {OrganizationId}",
                    invite.OrganizationId);
            }

            await StampAuth0MetadataAsync(user, org, cancellationToken);
        }

        return new OrganizationDto(
            org.PublicId,
            org.Name,
            org.Slug,
            org.Description,
            org.LogoUrl,
            org.UsageType,
            org.CreatedAt);
    }

    /// <summary>
    /// Writes the organization's region, then its public id, into the user's Auth0 app metadata.
    /// Both calls share one try, so if the region update throws, the org id update is skipped; the
    /// error is logged and not rethrown.
    /// </summary>
    private async Task StampAuth0MetadataAsync(User user, Organization org, CancellationToken cancellationToken)
    {
        try
        {
            await _auth0.UpdateUserAppMetadataRegionAsync(user.Auth0Id, org.Region, cancellationToken);
            await _auth0.UpdateUserAppMetadataOrgIdAsync(user.Auth0Id, org.PublicId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to stamp Auth0 app_metadata after invite accept for org {OrganizationId}",
                org.Id);
        }
    }

    /// <summary>
    /// Decides by text matching on the inner exception's message: a generic "duplicate key" phrase
    /// or one of two membership index names. A missing or empty inner message returns false, so the
    /// catch filter lets the exception propagate.
    /// </summary>
    internal static bool IsUniqueViolation(DbUpdateException ex)
    {
        var inner = ex.InnerException?.Message;
        if (string.IsNullOrEmpty(inner)) return false;

        return inner.Contains("duplicate key", StringComparison.OrdinalIgnoreCase)
            || inner.Contains("IX_OrganizationMembers_OrgId_UserId", StringComparison.OrdinalIgnoreCase)
            || inner.Contains("IX_OrganizationMembers_UserId", StringComparison.OrdinalIgnoreCase);
    }
}
