/*
 * Runs an on-demand health check for a documentation record whose custom domain is already Active.
 * It resolves the project and loads the non-deleted documentation. It rejects a missing record, a
 * missing domain or a non-Active status before any external call. It then re-verifies DNS with the
 * stored verification token and asks the provisioning service for the SSL state. Any failures are
 * folded into one message, the outcome is recorded on the entity and saved, and the flags are
 * returned with the check time.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CheckDomainHealth;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles the CheckDomainHealthCommand by re-verifying DNS and SSL for active custom domains.
/// Updates the documentation's health check results.
/// </summary>
public class CheckDomainHealthCommandHandler : ICommandHandler<CheckDomainHealthCommand, DomainHealthResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IDnsVerificationService _dnsVerificationService;
    private readonly IDomainProvisioningService _domainProvisioningService;

    public CheckDomainHealthCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IDnsVerificationService dnsVerificationService,
        IDomainProvisioningService domainProvisioningService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _dnsVerificationService = dnsVerificationService;
        _domainProvisioningService = domainProvisioningService;
    }

    public async Task<DomainHealthResult> Handle(
        CheckDomainHealthCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(
                d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted,
                cancellationToken);

        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        if (string.IsNullOrEmpty(documentation.CustomDomain))
        {
            throw new ValidationException("No custom domain is configured.", "NO_CUSTOM_DOMAIN");
        }

        // Any status other than Active is rejected, so pending or failed domains never reach the
        // DNS and SSL calls.
        if (documentation.CustomDomainStatus != CustomDomainStatus.Active)
        {
            throw new ValidationException("Domain health check is only available for active custom domains.", "DOMAIN_NOT_ACTIVE");
        }

        // Re-verify DNS
        var dnsResult = await _dnsVerificationService.VerifyDomainAsync(
            documentation.CustomDomain,
            documentation.DnsVerificationToken ?? string.Empty,
            cancellationToken);

        // Check SSL provisioning status
        var sslStatus = await _domainProvisioningService.CheckProvisioningStatusAsync(
            documentation.CustomDomain,
            documentation.PublicId,
            cancellationToken);

        var dnsValid = dnsResult.IsFullyVerified;
        // Any provisioning status other than Active, not only Failed, counts as an SSL failure.
        var sslValid = sslStatus == DomainProvisioningStatus.Active;

        string? error = null;
        if (!dnsValid || !sslValid)
        {
            var errors = new List<string>();
            if (!dnsValid) errors.Add(dnsResult.ErrorMessage ?? "DNS records are no longer valid.");
            if (!sslValid) errors.Add($"SSL certificate status: {sslStatus}.");
            // Messages are joined with a single space. For example, DNS failing with no
            // ErrorMessage and SSL reporting Failed gives "DNS records are no longer valid. SSL
            // certificate status: Failed." When both checks pass, error stays null.
            error = string.Join(" ", errors);
        }

        // The outcome is recorded on the entity and saved even when both checks pass, so a healthy
        // result is persisted too.
        documentation.RecordHealthCheck(dnsValid, sslValid, error);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The check time is read from the entity after RecordHealthCheck; .Value throws
        // InvalidOperationException if LastHealthCheckAt is still null at this point.
        return new DomainHealthResult(dnsValid, sslValid, error, documentation.LastHealthCheckAt!.Value);
    }
}
