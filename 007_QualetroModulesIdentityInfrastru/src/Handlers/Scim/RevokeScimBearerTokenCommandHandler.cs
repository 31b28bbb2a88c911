/*
 * Revokes and soft-deletes one SCIM bearer token for an organization, then writes a security audit
 * record. The organization is resolved from its public id, the scim_provisioning feature is
 * checked through the billing module, and the token is looked up only within that organization.
 * Changes are saved before the audit call, so an audit entry is written only after persistence
 * succeeds.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.RevokeScimBearerToken;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class RevokeScimBearerTokenCommandHandler
    : ICommandHandler<RevokeScimBearerTokenCommand, Unit>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;
    private readonly IBillingModule _billing;

    public RevokeScimBearerTokenCommandHandler(
        IdentityDbContext dbContext,
        ISecurityAuditService auditService,
        IBillingModule billing)
    {
        _dbContext = dbContext;
        _auditService = auditService;
        _billing = billing;
    }

    public async Task<Unit> Handle(
        RevokeScimBearerTokenCommand request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // The call's result is not used, so the handler goes on to the token lookup unless the
        // check throws.
        await _billing.CheckFeatureAsync(organization.Id, "scim_provisioning", cancellationToken);

        // Matching on OrganizationId as well as PublicId means a token id from another
        // organization gets the same not-found error as a token that does not exist.
        var token = await _dbContext.ScimBearerTokens
            .FirstOrDefaultAsync(
                t => t.PublicId == request.TokenPublicId && t.OrganizationId == organization.Id && !t.IsDeleted,
                cancellationToken)
            ?? throw new NotFoundException("SCIM token not found.", "SCIM_TOKEN_NOT_FOUND");

        token.Revoke();
        token.Delete(request.UserId);
        token.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditService.LogAsync(
            eventType: "scim.token_revoked",
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: nameof(Domain.Entities.ScimBearerToken),
            targetEntityId: token.PublicId.ToString(),
            details: token.Name,
            cancellationToken: cancellationToken);

        return Unit.Value;
    }
}
