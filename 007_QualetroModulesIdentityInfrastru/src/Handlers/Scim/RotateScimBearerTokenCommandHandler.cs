/*
 * Replaces an organization's SCIM bearer token with a newly generated one. It does the same
 * organization lookup and scim_provisioning check as revocation. The existing token is then
 * revoked and soft-deleted, and a new token is built from generator output, copying the old name,
 * SSO connection and expiry. Both changes go through one SaveChangesAsync, after which an audit
 * entry is written and the new plaintext token is returned to the caller.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.RotateScimBearerToken;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class RotateScimBearerTokenCommandHandler
    : ICommandHandler<RotateScimBearerTokenCommand, ScimBearerTokenCreatedDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimTokenGenerator _tokenGenerator;
    private readonly ISecurityAuditService _auditService;
    private readonly IBillingModule _billing;

    public RotateScimBearerTokenCommandHandler(
        IdentityDbContext dbContext,
        IScimTokenGenerator tokenGenerator,
        ISecurityAuditService auditService,
        IBillingModule billing)
    {
        _dbContext = dbContext;
        _tokenGenerator = tokenGenerator;
        _auditService = auditService;
        _billing = billing;
    }

    public async Task<ScimBearerTokenCreatedDto> Handle(
        RotateScimBearerTokenCommand request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        await _billing.CheckFeatureAsync(organization.Id, "scim_provisioning", cancellationToken);

        var existing = await _dbContext.ScimBearerTokens
            .FirstOrDefaultAsync(
                t => t.PublicId == request.TokenPublicId && t.OrganizationId == organization.Id && !t.IsDeleted,
                cancellationToken)
            ?? throw new NotFoundException("SCIM token not found.", "SCIM_TOKEN_NOT_FOUND");

        // Revoke and soft-delete the old token
        existing.Revoke();
        existing.Delete(request.UserId);
        existing.SetModified(request.UserId);

        // Generate the replacement using same name/expiry
        var material = _tokenGenerator.Generate();
        // The generator supplies the plaintext, hash and prefix, but only the hash and prefix go
        // onto the entity; the returned DTO is the only place this handler puts the plaintext.
        // Copying ExpiresAt means rotation does not extend the lifetime: a token due to expire in
        // ten days is replaced by one that expires at that same moment.
        var newToken = ScimBearerToken.Create(
            name: existing.Name,
            tokenHash: material.TokenHash,
            tokenPrefix: material.TokenPrefix,
            organizationId: organization.Id,
            createdByUserId: request.UserId,
            ssoConnectionId: existing.SsoConnectionId,
            expiresAt: existing.ExpiresAt);

        newToken.SetCreated(request.UserId);
        _dbContext.ScimBearerTokens.Add(newToken);

        // One save covers both the old token's revocation and the new token's insert, so they are
        // committed in the same call.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit target is the new token's id, and the details carry the shared name; the old
        // token's id is not recorded in this entry.
        await _auditService.LogAsync(
            eventType: "scim.token_rotated",
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: nameof(ScimBearerToken),
            targetEntityId: newToken.PublicId.ToString(),
            details: existing.Name,
            cancellationToken: cancellationToken);

        return new ScimBearerTokenCreatedDto(
            Id: newToken.PublicId,
            Name: newToken.Name,
            PlaintextToken: material.PlaintextToken,
            TokenPrefix: newToken.TokenPrefix,
            ExpiresAt: newToken.ExpiresAt);
    }
}
