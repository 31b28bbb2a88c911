/*
 * Each run loads the non-deleted documentations whose custom domain is marked active. It re-runs
 * DNS verification and certificate provisioning checks for them one at a time and stores each
 * outcome on the entity through RecordHealthCheck. A single SaveChangesAsync at the end then
 * persists every recorded result together. Errors thrown for one domain are caught and recorded as
 * a failed check, so the loop carries on to the remaining domains.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that monitors all ACTIVE custom domains by re-checking
/// their DNS verification and SSL certificate provisioning status, and
/// records the outcome (with an error message on failure) on each documentation.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class DomainHealthCheckJob
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IDnsVerificationService _dnsService;
    private readonly IDomainProvisioningService _provisioningService;
    private readonly ILogger<DomainHealthCheckJob> _logger;

    public DomainHealthCheckJob(
        DocumentationDbContext dbContext,
        IDnsVerificationService dnsService,
        IDomainProvisioningService provisioningService,
        ILogger<DomainHealthCheckJob> logger)
    {
        _dbContext = dbContext;
        _dnsService = dnsService;
        _provisioningService = provisioningService;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting domain health check job");

        // The CustomDomain != null filter is what makes the null-forgiving CustomDomain! arguments
        // in CheckDomainHealthAsync hold.
        var activeDomainsDocumentations = await _dbContext.Documentations
            .Where(d => d.CustomDomainStatus == Qualetro.Modules.Documentation.Domain.Enums.CustomDomainStatus.Active
                     && d.CustomDomain != null
                     && !d.IsDeleted)
            .ToListAsync(cancellationToken);

        // With nothing to check, the job returns before SaveChangesAsync, so no database write
        // happens.
        if (activeDomainsDocumentations.Count == 0)
        {
            _logger.LogInformation("No active custom domains found");
            return;
        }

        _logger.LogInformation("Processing health checks for {Count} active custom domain(s)", activeDomainsDocumentations.Count);

        // Domains are checked sequentially because every check mutates entities tracked by the
        // same DbContext, and EF Core does not support concurrent operations on one context.
        foreach (var documentation in activeDomainsDocumentations)
        {
            await CheckDomainHealthAsync(documentation, cancellationToken);
        }

        // Results are only written here, after the loop, so an exception from this save loses
        // every health-check result of the run.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Domain health check job completed for {Count} domain(s)", activeDomainsDocumentations.Count);
    }

    private async Task CheckDomainHealthAsync(
        Domain.Entities.Documentation documentation,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug(
                "Checking health for domain {Domain} (Documentation {DocId})",
                documentation.CustomDomain, documentation.PublicId);

            // A documentation without a stored verification token is still checked, with an empty
            // string passed as the token.
            var dnsResult = await _dnsService.VerifyDomainAsync(
                documentation.CustomDomain!,
                documentation.DnsVerificationToken ?? string.Empty,
                cancellationToken);

            var sslStatus = await _provisioningService.CheckProvisioningStatusAsync(
                documentation.CustomDomain!,
                documentation.PublicId,
                cancellationToken);

            var isDnsValid = dnsResult.IsFullyVerified;
            // Only the exact Active provisioning status counts as valid; every other status is
            // treated as an SSL failure.
            var isSslValid = sslStatus == DomainProvisioningStatus.Active;

            string? errorMessage = null;
            // Messages are joined with one space, for example a failing DNS check without its own
            // message plus a failing SSL check gives "DNS records are no longer valid. SSL
            // certificate status: <status>.".
            if (!isDnsValid || !isSslValid)
            {
                var messages = new List<string>();
                if (!isDnsValid) messages.Add(dnsResult.ErrorMessage ?? "DNS records are no longer valid.");
                if (!isSslValid) messages.Add($"SSL certificate status: {sslStatus}.");
                errorMessage = string.Join(" ", messages);
            }

            // errorMessage stays null when both checks pass, which is how a healthy result is
            // recorded.
            documentation.RecordHealthCheck(isDnsValid, isSslValid, errorMessage);

            if (!isDnsValid || !isSslValid)
            {
                _logger.LogWarning(
                    "Health check failed for domain {Domain}: DNS={DnsValid}, SSL={SslValid}. Error: {Error}",
                    documentation.CustomDomain, isDnsValid, isSslValid, errorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to check health for domain {Domain} (Documentation {DocId})",
                documentation.CustomDomain, documentation.PublicId);

            // The exception is swallowed after logging, so a failing DNS or provisioning call
            // marks the domain as failing both checks. It does not fail the job, so Hangfire's
            // automatic retry is not triggered by per-domain errors.
            documentation.RecordHealthCheck(false, false, "Health check error: " + ex.Message);
        }
    }
}
