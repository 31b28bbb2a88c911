/*
 * Applies a SCIM PUT to one existing organization member, identified by organization slug and
 * member public id. After checking userName, it loads the organization and the member with its
 * User and throws not-found for either. It then applies a non-blank name and a changed external id
 * and saves them. An active-state change goes to the deprovisioning service; with no change it
 * logs an update audit event instead. The member is reloaded and returned with WasCreated false,
 * and the email is never changed here.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimReplaceUser;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class ScimReplaceUserCommandHandler
    : ICommandHandler<ScimReplaceUserCommand, ScimProvisionUserResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IMemberDeprovisioningService _deprovisioningService;
    private readonly IScimBaseUrlProvider _baseUrlProvider;
    private readonly ISecurityAuditService _auditService;

    public ScimReplaceUserCommandHandler(
        IdentityDbContext dbContext,
        IMemberDeprovisioningService deprovisioningService,
        IScimBaseUrlProvider baseUrlProvider,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _deprovisioningService = deprovisioningService;
        _baseUrlProvider = baseUrlProvider;
        _auditService = auditService;
    }

    public async Task<ScimProvisionUserResult> Handle(
        ScimReplaceUserCommand request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Request.UserName))
            throw new ValidationException("userName is required.", "SCIM_USERNAME_REQUIRED");

        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        var member = await _dbContext.OrganizationMembers
            .Include(m => m.User)
            .FirstOrDefaultAsync(
                m => m.OrganizationId == organization.Id && m.PublicId == request.MemberPublicId,
                cancellationToken)
            ?? throw new NotFoundException("SCIM user not found.", "SCIM_USER_NOT_FOUND");

        // PUT replaces the resource fully — name, external id, and active
        // status. We accept these as authoritative.
        var name = ScimUserMapper.JoinName(request.Request.Name);
        if (!string.IsNullOrWhiteSpace(name))
            member.User.UpdateProfile(name, null);

        if (!string.IsNullOrWhiteSpace(request.Request.ExternalId)
            && member.ExternalId != request.Request.ExternalId)
        {
            member.SetExternalId(request.Request.ExternalId);
        }

        // This save runs before the active-state branch, so name and external id changes are
        // stored whichever branch follows.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // An omitted active flag counts as true, so a PUT without active reactivates an inactive
        // member.
        var desiredActive = request.Request.Active ?? true;
        if (!desiredActive && member.IsActive)
        {
            // The deprovisioning service receives the member's internal id, a null second argument
            // and the reason "scim.put". This handler writes no audit event on either transition
            // branch.
            await _deprovisioningService.DeprovisionAsync(
                member.Id, null, "scim.put", cancellationToken);
        }
        else if (desiredActive && !member.IsActive)
        {
            await _deprovisioningService.ReactivateAsync(member.Id, null, cancellationToken);
        }
        else
        {
            await _auditService.LogAsync(
                eventType: "scim.user_updated",
                action: "success",
                actor: "scim",
                organizationId: organization.Id,
                targetEntityType: "OrganizationMember",
                targetEntityId: member.PublicId.ToString(),
                cancellationToken: cancellationToken);
        }

        // Reload so the result reflects any state changed by the
        // deprovisioning service.
        await _dbContext.Entry(member).ReloadAsync(cancellationToken);

        // member.User is still the instance loaded earlier; the reload refreshes the member's own
        // values, such as IsActive.
        return new ScimProvisionUserResult(
            ScimUserMapper.ToResource(member.User, member, _baseUrlProvider.GetBaseUrl(organization.Slug)),
            WasCreated: false);
    }
}
