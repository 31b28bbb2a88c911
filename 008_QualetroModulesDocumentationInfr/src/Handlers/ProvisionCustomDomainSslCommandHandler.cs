/*
 * Starts SSL issuance for a documentation portal's custom domain once its DNS has been verified.
 * The handler scopes the documentation to the project, requires the Verified domain status, and
 * re-checks that the organization is on a paid plan. It then asks the domain provisioning service
 * to begin issuance. Whether the service accepts or refuses, the documentation's domain state is
 * updated and saved, and the result reports the status after that change together with any error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Documentation.Application.Commands.ProvisionCustomDomainSsl;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="ProvisionCustomDomainSslCommand"/> — starts SSL provisioning for the custom domain.
/// Only runs after DNS verification succeeds (domain status = Verified).
/// </summary>
public class ProvisionCustomDomainSslCommandHandler : ICommandHandler<ProvisionCustomDomainSslCommand, ProvisionCustomDomainSslResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;
    private readonly IDomainProvisioningService _domainProvisioningService;
    /// <summary>
    /// Used only for the paid-plan check that runs just before provisioning.
    /// </summary>
    private readonly IBillingModule _billing;
    private readonly ILogger<ProvisionCustomDomainSslCommandHandler> _logger;

    public ProvisionCustomDomainSslCommandHandler(
        DocumentationDbContext dbContext,
        Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext,
        IDomainProvisioningService domainProvisioningService,
        IBillingModule billing,
        ILogger<ProvisionCustomDomainSslCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _domainProvisioningService = domainProvisioningService;
        _billing = billing;
        _logger = logger;
    }

    public async Task<ProvisionCustomDomainSslResult> Handle(
        ProvisionCustomDomainSslCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Any status other than Verified stops the request here, before billing or the
        // provisioning service is contacted.
        if (documentation.CustomDomainStatus != Domain.Enums.CustomDomainStatus.Verified)
            throw new ValidationException(
                $"Cannot provision SSL. Domain status is '{documentation.CustomDomainStatus}'. Domain must be verified first.",
                "DOMAIN_NOT_VERIFIED");

        // Re-check entitlement at provisioning time — plan could have been downgraded since the domain was added
        await CustomDomainPaidPlanGuard.EnsurePaidPlanAsync(_billing, documentation.OrganizationId, cancellationToken);

        // The domain name is sent with the documentation's public id. The returned Initiated flag
        // decides which branch below updates the entity.
        var result = await _domainProvisioningService.ProvisionCustomDomainAsync(
            documentation.CustomDomain!, documentation.PublicId, cancellationToken);

        if (result.Initiated)
        {
            // SSL provisioning is async
            documentation.StartSslProvisioning(result.DcvValidationToken);
            _logger.LogInformation("SSL provisioning started for {Domain} (doc: {DocId})", documentation.CustomDomain, documentation.PublicId);
        }
        else
        {
            // When the service gives no message, a default text is stored on the entity. The
            // returned result still carries the service's own ErrorMessage, which may be null.
            documentation.FailCustomDomain(result.ErrorMessage ?? "SSL provisioning failed to initiate.");
            _logger.LogWarning("SSL provisioning failed for {Domain}: {Error}", documentation.CustomDomain, result.ErrorMessage);
        }

        // Runs after both branches, so a failed initiation is persisted just like a successful
        // one.
        documentation.SetModified(request.ModifiedByUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The status is read after the branch above, so the caller sees any change that
        // StartSslProvisioning or FailCustomDomain made.
        return new ProvisionCustomDomainSslResult(result.Initiated, documentation.CustomDomainStatus.ToString(), result.ErrorMessage);
    }
}
