/*
 * Applies a SCIM PATCH to an organization member and its user, and returns the resulting SCIM user
 * resource. The patch applier changes the tracked entities and reports whether anything changed
 * and whether the member should be deactivated or reactivated. When something changed, the changes
 * are saved first, and then exactly one follow-up runs: deprovisioning, reactivation, or an audit
 * entry for a plain update. The member is then reloaded and mapped, with WasCreated false on every
 * path.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimPatchUser;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class ScimPatchUserCommandHandler
    : ICommandHandler<ScimPatchUserCommand, ScimProvisionUserResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimPatchApplier _patchApplier;
    private readonly IMemberDeprovisioningService _deprovisioningService;
    private readonly IScimBaseUrlProvider _baseUrlProvider;
    private readonly ISecurityAuditService _auditService;

    public ScimPatchUserCommandHandler(
        IdentityDbContext dbContext,
        IScimPatchApplier patchApplier,
        IMemberDeprovisioningService deprovisioningService,
        IScimBaseUrlProvider baseUrlProvider,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _patchApplier = patchApplier;
        _deprovisioningService = deprovisioningService;
        _baseUrlProvider = baseUrlProvider;
        _auditService = auditService;
    }

    public async Task<ScimProvisionUserResult> Handle(
        ScimPatchUserCommand request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // The User navigation is loaded because both the patch applier and the mapper are handed
        // member.User.
        var member = await _dbContext.OrganizationMembers
            .Include(m => m.User)
            .FirstOrDefaultAsync(m => m.OrganizationId == organization.Id && m.PublicId == request.MemberPublicId, cancellationToken)
            ?? throw new NotFoundException("SCIM user not found.", "SCIM_USER_NOT_FOUND");

        var outcome = _patchApplier.ApplyUserPatch(request.Request, member.User, member);

        // When nothing changed, nothing is saved and no audit entry is written; the response is
        // built from the entities as they were loaded.
        if (!outcome.AnyChange)
        {
            return new ScimProvisionUserResult(ScimUserMapper.ToResource(member.User, member, _baseUrlProvider.GetBaseUrl(organization.Slug)), false);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Deactivation is checked first, so if the outcome flags both deactivation and
        // reactivation, only deprovisioning runs.
        if (outcome.ShouldDeactivate)
        {
            await _deprovisioningService.DeprovisionAsync(
                member.Id,
                actorUserId: null,
                source: "scim.patch",
                cancellationToken: cancellationToken);
        }
        else if (outcome.ShouldReactivate)
        {
            await _deprovisioningService.ReactivateAsync(
                member.Id,
                actorUserId: null,
                cancellationToken: cancellationToken);
        }
        else
        {
            // Only plain attribute updates are audited here; the deactivate and reactivate
            // branches write no audit entry from this handler.
            await _auditService.LogAsync(
                eventType: "scim.user_updated",
                action: "success",
                actor: "scim",
                organizationId: organization.Id,
                targetEntityType: nameof(OrganizationMember),
                targetEntityId: member.PublicId.ToString(),
                cancellationToken: cancellationToken);
        }

        // Reload the member so the response reflects post-patch state
        await _dbContext.Entry(member).ReloadAsync(cancellationToken);

        // The member's values come from the reload above, which refreshes only that entry;
        // member.User is not reloaded and keeps its in-memory state.
        return new ScimProvisionUserResult(
            ScimUserMapper.ToResource(member.User, member, _baseUrlProvider.GetBaseUrl(organization.Slug)),
            WasCreated: false);
    }
}
