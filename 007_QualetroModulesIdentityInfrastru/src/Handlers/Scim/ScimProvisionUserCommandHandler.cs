/*
 * Creates or updates a user's membership in one organization from a SCIM provisioning request and
 * reports which one happened. The handler checks userName, derives a lower-cased email and finds
 * the organization by slug. It then looks for an existing member, first by external id within the
 * organization and then by email. A match is updated in place and returned with WasCreated false.
 * Otherwise the user and member are created inside one transaction under the context's execution
 * strategy, an audit event is logged and the result comes back with WasCreated true.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Regions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class ScimProvisionUserCommandHandler
    : ICommandHandler<ScimProvisionUserCommand, ScimProvisionUserResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;
    private readonly IScimBaseUrlProvider _baseUrlProvider;
    private readonly IRegionContext _regionContext;

    public ScimProvisionUserCommandHandler(
        IdentityDbContext dbContext,
        ISecurityAuditService auditService,
        IScimBaseUrlProvider baseUrlProvider,
        IRegionContext regionContext)
    {
        _dbContext = dbContext;
        _auditService = auditService;
        _baseUrlProvider = baseUrlProvider;
        _regionContext = regionContext;
    }

    public async Task<ScimProvisionUserResult> Handle(
        ScimProvisionUserCommand request,
        CancellationToken cancellationToken)
    {
        var write = request.Request;

        if (string.IsNullOrWhiteSpace(write.UserName))
            throw new ValidationException("userName is required.", "SCIM_USERNAME_REQUIRED");

        // The email comes from the primary email entry, else the first non-blank email, else
        // userName, and is always lower-cased. It drives the email fallback lookup, the email of a
        // newly created user and the audit details.
        var email = ScimUserMapper.ExtractPrimaryEmail(write);

        // Resolve the org by slug.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Determine whether this is an insert (201) or an update (200) by
        // checking whether the user already exists. We need this to drive
        // the correct SCIM response code.
        OrganizationMember? existingMember = null;
        // existingUser can end up set while existingMember stays null. That happens when the email
        // matches a user who has no membership in this organization, and it decides whether the
        // conflict check below applies and whether the insert path reuses that user.
        User? existingUser = null;

        // A blank or missing externalId skips this lookup, so matching rests on email alone.
        if (!string.IsNullOrWhiteSpace(write.ExternalId))
        {
            existingMember = await _dbContext.OrganizationMembers
                .Include(m => m.User)
                .FirstOrDefaultAsync(
                    m => m.OrganizationId == organization.Id && m.ExternalId == write.ExternalId,
                    cancellationToken);
            existingUser = existingMember?.User;
        }

        if (existingMember is null)
        {
            // Fall back to an email match, then look for membership in this org.
            existingUser = await _dbContext.Users
                .FirstOrDefaultAsync(u => u.Email == email, cancellationToken);
            if (existingUser is not null)
            {
                existingMember = await _dbContext.OrganizationMembers
                    .Include(m => m.User)
                    .FirstOrDefaultAsync(
                        m => m.OrganizationId == organization.Id && m.UserId == existingUser.Id,
                        cancellationToken);
            }
        }

        // The update path changes the external id only when a non-blank one is supplied and
        // differs. A null or true Active reactivates an inactive member, and nothing on this path
        // deactivates one.
        if (existingMember is not null)
        {
            // Update path: existing member in this org.
            if (!string.IsNullOrWhiteSpace(write.ExternalId)
                && existingMember.ExternalId != write.ExternalId)
            {
                existingMember.SetExternalId(write.ExternalId);
            }

            if (write.Active is not false && !existingMember.IsActive)
            {
                existingMember.Reactivate();
            }

            // existingUser is non-null here: it is either the included User of a member found by
            // external id, or the user matched by email. A blank joined name leaves the profile
            // untouched.
            var nameUpdate = ScimUserMapper.JoinName(write.Name);
            if (!string.IsNullOrWhiteSpace(nameUpdate))
                existingUser!.UpdateProfile(nameUpdate, null);

            await _dbContext.SaveChangesAsync(cancellationToken);

            return new ScimProvisionUserResult(
                ScimUserMapper.ToResource(existingUser!, existingMember, _baseUrlProvider.GetBaseUrl(organization.Slug)),
                WasCreated: false);
        }

        // No member in this org — refuse if the user belongs to another org.
        if (existingUser is not null && await _dbContext.OrganizationMembers
                .AnyAsync(m => m.UserId == existingUser.Id, cancellationToken))
        {
            // This is reached only when the email matched a user with no membership in this
            // organization but a membership in another. A matched user with no membership anywhere
            // falls through and is attached on the insert path.
            throw new ConflictException(
                "A user with this email already belongs to another organization.",
                "SCIM_USER_EXISTS_OTHER_ORG");
        }

        // Insert path: create user + member.
        User? user = null;
        OrganizationMember? member = null;

        // The whole transaction runs as one unit of the execution strategy, so a retrying strategy
        // re-runs it from the start. user and member are assigned inside the lambda and read after
        // it.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                if (existingUser is not null)
                {
                    user = existingUser;
                }
                else
                {
                    // A new user gets a generated placeholder subject: "scim|" followed by a new
                    // GUID in "N" format, which is 32 hex digits without hyphens.
                    var placeholderSub = $"scim|{Guid.NewGuid():N}";
                    user = User.Create(
                        auth0Sub: placeholderSub,
                        email: email,
                        name: ScimUserMapper.JoinName(write.Name),
                        picture: null,
                        region: _regionContext.CurrentRegion);

                    _dbContext.Users.Add(user);
                    // The user is saved inside the open transaction. If the member insert then
                    // fails, the uncommitted transaction is disposed and the user insert is
                    // discarded with it.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }

                // Without a supplied externalId, one is built from the user id. For example, user
                // Id 42 gives "scim|42".
                var externalId = write.ExternalId ?? $"scim|{user!.Id}";
                member = OrganizationMember.CreateFromScim(
                    organizationId: organization.Id,
                    userId: user!.Id,
                    externalId: externalId,
                    role: Qualetro.Shared.Authorization.MemberRole.Member);
                member.SetCreated(null);

                // Only an explicit false deactivates the new member; null or true leaves it as
                // created.
                if (write.Active is false)
                    member.Deactivate();

                _dbContext.OrganizationMembers.Add(member);
                await _dbContext.SaveChangesAsync(cancellationToken);
                // An exception before commit skips this line, and the finally block disposes the
                // uncommitted transaction.
                await tx.CommitAsync(cancellationToken);
            }
            finally
            {
                await tx.DisposeAsync();
            }
        });

        // The audit event is written only on the insert path, after commit, with the email as
        // details.
        await _auditService.LogAsync(
            eventType: "scim.user_provisioned",
            action: "success",
            actor: "scim",
            organizationId: organization.Id,
            targetEntityType: "OrganizationMember",
            targetEntityId: member!.PublicId.ToString(),
            details: email,
            cancellationToken: cancellationToken);

        return new ScimProvisionUserResult(
            ScimUserMapper.ToResource(user!, member, _baseUrlProvider.GetBaseUrl(organization.Slug)),
            WasCreated: true);
    }
}
