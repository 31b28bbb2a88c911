/*
 * Changes whether SSO is required on an organization's domain, and when it is switched on, opens a
 * grace period for matching members. Handle resolves the organization and domain, rejects enabling
 * on an unverified domain, and returns early when nothing changes. Otherwise it updates the domain
 * and lets SeedMigrationStatesAsync add migration states to the same tracked context. One
 * SaveChangesAsync call stores both, and the audit entries are written after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateDomain;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Domains;

public class UpdateDomainCommandHandler : ICommandHandler<UpdateDomainCommand, VerifiedDomainDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public UpdateDomainCommandHandler(IdentityDbContext dbContext, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task<VerifiedDomainDto> Handle(UpdateDomainCommand request, CancellationToken cancellationToken)
    {
        // Read without tracking because only its Id is used; the domain below stays tracked so its
        // changes are saved.
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Filtering by the organization's Id as well as the public id means a domain of another
        // organization is reported as not found.
        var domain = await _dbContext.VerifiedDomains
            .FirstOrDefaultAsync(d => d.PublicId == request.DomainPublicId &&
                                     d.OrganizationId == organization.Id, cancellationToken);

        if (domain == null)
            throw new NotFoundException($"Domain with Id {request.DomainPublicId} not found.", "DOMAIN_NOT_FOUND");

        // Only enabling is gated on verification; disabling is allowed whatever VerifiedAt holds.
        if (request.SsoRequired && domain.VerifiedAt == null)
        {
            throw new ValidationException("SSO enforcement can only be enabled on verified domains.", "DOMAIN_NOT_VERIFIED");
        }

        // Returning here skips SetModified, saving and auditing, so a repeated request leaves no
        // trace.
        if (domain.SsoRequired == request.SsoRequired)
        {
            // No change, return as-is
            return DomainMapper.ToDto(domain);
        }

        domain.SetSsoRequired(request.SsoRequired);
        domain.SetModified(request.UserId);

        int gracePeriodsCreated = 0;
        if (request.SsoRequired)
        {
            gracePeriodsCreated = await SeedMigrationStatesAsync(organization.Id, domain, cancellationToken);
        }

        // Persists the domain flag and any new migration states together, before either audit
        // entry is written.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditService.LogAsync(
            request.SsoRequired ? "domain.sso_required_enabled" : "domain.sso_required_disabled",
            "success",
            request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "VerifiedDomain",
            targetEntityId: domain.PublicId.ToString(),
            details: domain.Domain,
            cancellationToken: cancellationToken);

        // Details join domain and count, e.g. "example.com:3" when three users got a grace period.
        if (request.SsoRequired && gracePeriodsCreated > 0)
        {
            await _auditService.LogAsync(
                "sso.migration_started",
                "success",
                request.UserId.ToString(),
                organizationId: organization.Id,
                targetEntityType: "VerifiedDomain",
                targetEntityId: domain.PublicId.ToString(),
                details: $"{domain.Domain}:{gracePeriodsCreated}",
                cancellationToken: cancellationToken);
        }

        return DomainMapper.ToDto(domain);
    }

    /// <summary>
    /// Returns how many migration states were added to the context; saving them is left to Handle.
    /// </summary>
    private async Task<int> SeedMigrationStatesAsync(long organizationId, Domain.Entities.VerifiedDomain domain, CancellationToken cancellationToken)
    {
        var suffix = "@" + domain.Domain;

        // Members of this organization whose ProvisioningSource converts to 0 and whose email ends
        // with the suffix; Distinct drops repeated user ids.
        var candidateUserIds = await _dbContext.OrganizationMembers
            .Where(member => member.OrganizationId == organizationId &&
                             (int)member.ProvisioningSource == 0)
            .Join(_dbContext.Users, member => member.UserId, user => user.Id, (member, user) => new { member, user })
            .Where(x => x.user.Email.EndsWith(suffix))
            .Select(x => x.member.UserId)
            .Distinct()
            .ToListAsync(cancellationToken);

        if (candidateUserIds.Count == 0)
            return 0;

        // Users who already have a state for this organization and domain, e.g. from an earlier
        // enable, are skipped so no duplicates are added.
        var existing = new HashSet<long>(await _dbContext.SsoMigrationStates
            .Where(m => m.OrganizationId == organizationId &&
                        m.VerifiedDomainId == domain.Id &&
                        candidateUserIds.Contains(m.UserId))
            .Select(m => m.UserId)
            .ToListAsync(cancellationToken));

        // One timestamp for the batch, so every state added here ends its grace period at the same
        // moment, seven days later.
        var now = DateTime.UtcNow;
        int created = 0;

        foreach (var userId in candidateUserIds)
        {
            if (existing.Contains(userId))
                continue;

            var state = SsoMigrationState.Start(organizationId, userId, domain.Id, gracePeriodEndsAt: now.AddDays(7));
            state.SetCreated(userId);
            _dbContext.SsoMigrationStates.Add(state);
            created++;
        }

        return created;
    }
}
