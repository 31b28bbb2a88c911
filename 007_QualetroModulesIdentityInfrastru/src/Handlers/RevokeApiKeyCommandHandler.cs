/*
 * Revokes one API key that belongs to an organization that is not deleted, then writes a security
 * audit entry. The organization is found by public ID without tracking. Its internal Id then
 * limits the key lookup, so a key public ID from another organization never matches. The key is
 * tracked, so SaveChangesAsync stores the changes from Revoke and SetModified.
 */
using Qualetro.Modules.Identity.Application.Commands.RevokeApiKey;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RevokeApiKeyCommandHandler : ICommandHandler<RevokeApiKeyCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public RevokeApiKeyCommandHandler(
        IdentityDbContext dbContext,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }
    public async Task Handle(RevokeApiKeyCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        var apiKey = await _dbContext.ApiKeys
            .FirstOrDefaultAsync(k => k.PublicId == request.ApiKeyPublicId && k.OrganizationId == organization.Id && !k.IsDeleted, cancellationToken);

        if (apiKey is null)
        {
            throw new NotFoundException("API key not found.", "API_KEY_NOT_FOUND");
        }

        // A second revoke is rejected as a conflict rather than treated as a no-op. In that case
        // nothing is saved and no audit entry is written.
        if (apiKey.IsRevoked)
        {
            throw new ConflictException("API key is already revoked.", "API_KEY_ALREADY_REVOKED");
        }

        apiKey.Revoke();
        apiKey.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Audit logging runs only after the save succeeds. Email and IP address are passed as null
        // because this handler has neither value.
        await _auditService.LogApiKeyRevokedAsync(
            userId: request.UserId,
            email: null,
            organizationId: organization.Id,
            apiKeyPublicId: apiKey.PublicId,
            ipAddress: null,
            cancellationToken);
    }
}
