/*
 * Confirms that an organization owns a domain by checking DNS for a TXT record carrying the
 * domain's verification token. Handle looks up the organization and its domain, returns an already
 * verified domain unchanged, and otherwise asks IDnsVerificationService for the record. A missing
 * record is audited as a failure and raised as a ValidationException with nothing saved. A found
 * record marks the domain verified, saves it, and then audits the success.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.VerifyDomain;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Domains;

public class VerifyDomainCommandHandler : ICommandHandler<VerifyDomainCommand, VerifiedDomainDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IDnsVerificationService _dnsService;
    private readonly ISecurityAuditService _auditService;

    public VerifyDomainCommandHandler(
        IdentityDbContext dbContext,
        IDnsVerificationService dnsService,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _dnsService = dnsService;
        _auditService = auditService;
    }

    public async Task<VerifiedDomainDto> Handle(VerifyDomainCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Scoped to the organization's Id, so a domain public id from another organization yields
        // DOMAIN_NOT_FOUND.
        var domain = await _dbContext.VerifiedDomains
            .FirstOrDefaultAsync(d => d.PublicId == request.DomainPublicId &&
                                     d.OrganizationId == organization.Id, cancellationToken);

        if (domain == null)
            throw new NotFoundException($"Domain with Id {request.DomainPublicId} not found.", "DOMAIN_NOT_FOUND");

        // Already verified — return current state.
        if (domain.VerifiedAt != null)
            return DomainMapper.ToDto(domain);

        // The check uses the token stored on this domain, so the published TXT record must carry
        // that token.
        var txtRecordFound = await _dnsService.VerifyTxtRecordAsync(
            domain.Domain, domain.VerificationToken, cancellationToken).ConfigureAwait(false);

        if (!txtRecordFound)
        {
            // The failed attempt is audited before throwing, so it is recorded even though no data
            // changes.
            await _auditService.LogAsync(
                "domain.verification_failed",
                "failure",
                request.UserId.ToString(),
                organizationId: organization.Id,
                targetEntityType: "VerifiedDomain",
                targetEntityId: domain.PublicId.ToString(),
                details: domain.Domain,
                failureReason: "DNS TXT record not found",
                cancellationToken: cancellationToken);

            throw new ValidationException(
                "Could not find the expected DNS TXT record on this domain. Check that the record is published and DNS has propagated, then try again.",
                "DOMAIN_VERIFICATION_FAILED");
        }

        // The domain is tracked, so these changes are written by SaveChangesAsync, and the success
        // audit is logged only after that save.
        domain.MarkVerified();
        domain.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditService.LogAsync(
            "domain.verified",
            "success",
            request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "VerifiedDomain",
            targetEntityId: domain.PublicId.ToString(),
            details: domain.Domain,
            cancellationToken: cancellationToken);

        return DomainMapper.ToDto(domain);
    }
}
