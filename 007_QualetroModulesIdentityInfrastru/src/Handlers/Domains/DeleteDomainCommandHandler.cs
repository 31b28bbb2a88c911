/*
 * Removes one domain from an organization and records a "domain.removed" audit entry. Handle
 * resolves the organization by public id, then finds the domain by its public id within that
 * organization. It calls Delete on the entity, saves, and then logs the removal. A missing
 * organization or domain throws NotFoundException before anything changes.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.DeleteDomain;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Domains
{
    public class DeleteDomainCommandHandler
        : ICommandHandler<DeleteDomainCommand>
    {
        private readonly IdentityDbContext _dbContext;
        private readonly ISecurityAuditService _auditService;

        public DeleteDomainCommandHandler(
            IdentityDbContext dbContext,
            ISecurityAuditService auditService)
        {
            _dbContext = dbContext;
            _auditService = auditService;
        }

        public async Task Handle(
            DeleteDomainCommand request,
            CancellationToken cancellationToken)
        {
            // Loaded without tracking because only its Id is used afterwards, and this entity is
            // never saved.
            var organization = await _dbContext.Organizations
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

            if (organization is null)
            {
                throw new NotFoundException(
                    $"Organization with Id {request.OrganizationPublicId} not found.",
                    "ORGANIZATION_NOT_FOUND");
            }

            // The domain must match both its public id and this organization's Id. A domain that
            // belongs to another organization is reported as DOMAIN_NOT_FOUND.
            var domain = await _dbContext.VerifiedDomains
                .FirstOrDefaultAsync(
                    d => d.PublicId == request.DomainPublicId && d.OrganizationId == organization.Id,
                    cancellationToken);

            if (domain is null)
            {
                throw new NotFoundException(
                    $"Domain with Id {request.DomainPublicId} not found.",
                    "DOMAIN_NOT_FOUND");
            }

            // The name is read before Delete runs, so the audit detail uses the value loaded here.
            var domainName = domain.Domain;

            domain.Delete(request.UserId);
            // This save follows Delete and precedes the audit call, so a failed save writes no
            // audit entry.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _auditService.LogAsync(
                eventType: "domain.removed",
                action: "success",
                actor: request.UserId.ToString(),
                organizationId: organization.Id,
                targetEntityType: "VerifiedDomain",
                targetEntityId: domain.PublicId.ToString(),
                details: domainName,
                cancellationToken: cancellationToken);
        }
    }
}
