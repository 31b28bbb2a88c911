/*
 * Validates a request to issue a SCIM bearer token, resolves the organization and an optional SSO
 * connection, gates on the plan feature, then generates token material, stores a new token row and
 * writes an audit entry. Control runs top-down, and each check or lookup that fails throws before
 * anything is written, so a rejected request leaves neither a row nor an audit entry. The
 * generated material splits two ways: hash and prefix go into the entity, while the plaintext goes
 * only into the returned DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.CreateScimBearerToken;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>
/// Mints a SCIM bearer token for an organization. Plaintext is returned once here and
/// never persisted; only the hash and prefix are stored on the row.
/// </summary>
public class CreateScimBearerTokenCommandHandler : ICommandHandler<CreateScimBearerTokenCommand, ScimBearerTokenCreatedDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimTokenGenerator _tokenGenerator;
    private readonly ISecurityAuditService _auditService;
    private readonly IBillingModule _billing;

    public CreateScimBearerTokenCommandHandler(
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

    public async Task<ScimBearerTokenCreatedDto> Handle(CreateScimBearerTokenCommand request, CancellationToken cancellationToken)
    {
        // Null, empty and whitespace-only names are all rejected.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ValidationException("Token name is required.", "SCIM_TOKEN_NAME_REQUIRED");
        }

        // A null ExpiresAt skips this check and reaches the entity as null; a set value is
        // compared with DateTime.UtcNow, so a value equal to the current instant is also rejected.
        if (request.ExpiresAt.HasValue && request.ExpiresAt.Value <= DateTime.UtcNow)
        {
            throw new ValidationException("ExpiresAt must be in the future.", "SCIM_TOKEN_INVALID_EXPIRY");
        }

        // Soft-deleted organizations are filtered out, so they give the same not-found error as an
        // unknown public id.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);
        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // SCIM provisioning is an enterprise capability - gate minting tokens on the plan.
        await _billing.CheckFeatureAsync(organization.Id, "scim_provisioning", cancellationToken);

        // Stays null when no connection is requested, and is passed to the entity that way.
        long? ssoConnectionId = null;
        if (request.SsoConnectionPublicId.HasValue)
        {
            // The organization filter means a connection id belonging to another organization
            // yields not-found instead of being linked to this token.
            var connection = await _dbContext.SsoConnections
                .FirstOrDefaultAsync(c =>
                    c.PublicId == request.SsoConnectionPublicId.Value &&
                    c.OrganizationId == organization.Id,
                    cancellationToken);
            if (connection is null)
            {
                throw new NotFoundException("SSO connection not found.", "SSO_CONNECTION_NOT_FOUND");
            }

            ssoConnectionId = connection.Id;
        }

        // Generation happens only after every check has passed, so no token material is produced
        // for a rejected request.
        var material = _tokenGenerator.Generate();

        var token = ScimBearerToken.Create(
            request.Name,
            material.TokenHash,
            material.TokenPrefix,
            organization.Id,
            request.UserId,
            ssoConnectionId,
            request.ExpiresAt);
        token.SetCreated(request.UserId);

        _dbContext.ScimBearerTokens.Add(token);
        // The audit call follows the save, so if the save throws, no success entry is logged.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditService.LogAsync(
            "scim.token_created",
            "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "ScimBearerToken",
            targetEntityId: token.PublicId.ToString(),
            details: request.Name,
            cancellationToken: cancellationToken);

        // The response carries the plaintext from the generated material, while prefix and expiry
        // are read back from the stored entity.
        return new ScimBearerTokenCreatedDto(
            token.PublicId,
            token.Name,
            material.PlaintextToken,
            token.TokenPrefix,
            token.ExpiresAt);
    }
}
