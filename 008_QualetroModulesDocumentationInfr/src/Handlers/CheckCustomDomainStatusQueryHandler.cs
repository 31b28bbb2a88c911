/*
 * Reports the custom-domain state of one documentation record within a project, and moves that
 * state forward while SSL provisioning is pending. The handler resolves the project id and loads
 * the non-deleted documentation by public id. If the record is in ProvisioningSsl, it asks the
 * provisioning service for a verdict and saves an Active or Failed transition immediately. Only
 * after that does it probe DNS for the DCV TXT record. The result is built from the entity as it
 * stands after any transition.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.CheckCustomDomainStatus;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles the CheckCustomDomainStatusQuery by checking domain and SSL status.
/// Also updates the custom domain status when SSL provisioning completes or fails.
/// </summary>
public class CheckCustomDomainStatusQueryHandler : IQueryHandler<CheckCustomDomainStatusQuery, CheckCustomDomainStatusResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IDomainProvisioningService _domainProvisioningService;
    private readonly IDnsVerificationService _dnsVerificationService;

    public CheckCustomDomainStatusQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IDomainProvisioningService domainProvisioningService,
        IDnsVerificationService dnsVerificationService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _domainProvisioningService = domainProvisioningService;
        _dnsVerificationService = dnsVerificationService;
    }

    public async Task<CheckCustomDomainStatusResult> Handle(
        CheckCustomDomainStatusQuery request,
        CancellationToken cancellationToken)
    {
        // The project public id is turned into the internal id that scopes the lookup below, so a
        // documentation id that belongs to another project is not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(
                d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted,
                cancellationToken);

        // Deleted records are reported the same as missing ones, because the query filters on
        // IsDeleted.
        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // If domain is in provisioning status, check SSL status
        if (documentation.CustomDomainStatus == CustomDomainStatus.ProvisioningSsl &&
            !string.IsNullOrEmpty(documentation.CustomDomain))
        {
            // Only runs while the status is ProvisioningSsl with a domain set; Active or Failed
            // domains are returned as stored without calling the provisioning service.
            var status = await _domainProvisioningService.CheckProvisioningStatusAsync(
                documentation.CustomDomain,
                documentation.PublicId,
                cancellationToken);

            switch (status)
            {
                case DomainProvisioningStatus.Active:
                    documentation.ActivateCustomDomain();
                    // Each transition is saved right away, so the new status persists even if the
                    // later DNS probe throws.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    break;
                case DomainProvisioningStatus.Failed:
                    documentation.FailCustomDomain("SSL certificate provisioning failed.");
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    break;
                    // Any other status — leave as is
            }
        }

        // Re-verify DCV record so client knows if their _dnsauth TXT is missing or pending.
        bool? dcvRecordPresent = null;
        // The status is read again after any transition above. If ActivateCustomDomain or
        // FailCustomDomain moved it out of ProvisioningSsl, the probe is skipped and
        // DcvRecordDetected stays null. A null therefore means not checked, which is different
        // from a false answer from the probe.
        if (documentation.CustomDomainStatus == CustomDomainStatus.ProvisioningSsl &&
            !string.IsNullOrEmpty(documentation.DcvValidationToken) &&
            !string.IsNullOrEmpty(documentation.CustomDomain))
        {
            dcvRecordPresent = await _dnsVerificationService.CheckDcvRecordAsync(
                documentation.CustomDomain,
                documentation.DcvValidationToken,
                cancellationToken);
        }

        // DcvRecordHost is built only when a DCV token exists: for CustomDomain docs.example.com
        // it becomes _dnsauth.docs.example.com, and DcvRecordValue is the token itself. With a
        // null or empty token, the host is null and the value is the token as stored. The status
        // is sent as the enum name, for example "ProvisioningSsl".
        return new CheckCustomDomainStatusResult(
            documentation.CustomDomain,
            documentation.CustomDomainStatus.ToString(),
            documentation.DnsVerificationToken,
            documentation.DnsVerificationError,
            documentation.SslProvisioningStartedAt,
            documentation.CustomDomainActivatedAt,
            DcvRecordHost: string.IsNullOrEmpty(documentation.DcvValidationToken) ? null : $"_dnsauth.{documentation.CustomDomain}",
            DcvRecordValue: documentation.DcvValidationToken,
            DcvRecordDetected: dcvRecordPresent);
    }
}
