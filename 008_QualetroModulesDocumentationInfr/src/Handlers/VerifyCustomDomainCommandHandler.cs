/*
 * Checks the DNS setup of a documentation's custom domain and records the outcome on the entity.
 * The handler maps the project public id to its internal id and loads the non-deleted
 * documentation in that project. It rejects requests with no domain, an Active or ProvisioningSsl
 * status, or no verification token. A full DNS pass is accepted only if no other verified,
 * non-deleted documentation holds the domain; otherwise the failure is stored. The change is
 * saved, and the check details are returned with the new status.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.VerifyCustomDomain;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Reads only the project id from the projects context; every change is saved through the
/// documentation context.
/// </summary>
public class VerifyCustomDomainCommandHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IDnsVerificationService dnsVerificationService)
    : ICommandHandler<VerifyCustomDomainCommand, VerifyCustomDomainResult>
{
    public async Task<VerifyCustomDomainResult> Handle(
        VerifyCustomDomainCommand request,
        CancellationToken cancellationToken)
    {
        // The internal project id scopes the next query, so a documentation public id belonging to
        // another project ends in DOCUMENTATION_NOT_FOUND.
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId
                     && d.ProjectId == projectId
                     && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Null and empty domains are both rejected before any status or DNS work.
        if (string.IsNullOrEmpty(documentation.CustomDomain))
            throw new ValidationException("No custom domain is configured. Set a domain first.", "NO_CUSTOM_DOMAIN");

        // Active and ProvisioningSsl are past verification, so re-running DNS checks here would
        // overwrite a further-along status.
        if (documentation.CustomDomainStatus == CustomDomainStatus.Active)
            throw new ValidationException("Custom domain is already active.", "DOMAIN_ALREADY_ACTIVE");

        if (documentation.CustomDomainStatus == CustomDomainStatus.ProvisioningSsl)
            throw new ValidationException("SSL provisioning is in progress. Wait for completion.", "SSL_PROVISIONING_IN_PROGRESS");

        // The stored token is the expected TXT value handed to the DNS check, so verification
        // cannot run without it.
        if (string.IsNullOrEmpty(documentation.DnsVerificationToken))
            throw new ValidationException("DNS verification token is missing. Re-set the custom domain.", "MISSING_VERIFICATION_TOKEN");

        // Run DNS checks
        var dnsResult = await dnsVerificationService.VerifyDomainAsync(
            documentation.CustomDomain, documentation.DnsVerificationToken, cancellationToken);

        // Only a result with both records passing counts; for example, a valid CNAME with a wrong
        // TXT record takes the failure branch.
        if (dnsResult.IsFullyVerified)
        {
            // Check uniqueness: no other verified documentation should claim this domain
            var duplicateHostname = await dbContext.Documentations
                .IgnoreQueryFilters()
                .AnyAsync(d => d.CustomDomain == documentation.CustomDomain
                            && d.Id != documentation.Id
                            && d.CustomDomainVerified
                            && !d.IsDeleted, cancellationToken);

            // Unverified documentations may list the same domain, so the first one to verify wins
            // and later ones get this conflict. Nothing has been saved yet, so the stored status
            // stays as it was.
            if (duplicateHostname)
                throw new ConflictException(
                    $"The domain '{documentation.CustomDomain}' is already in use by another documentation.",
                    "DOMAIN_ALREADY_IN_USE");

            // DNS verified — mark as verified
            documentation.MarkDnsVerified();
        }
        else
        {
            // DNS not verified — record the failure
            documentation.FailCustomDomain(
                dnsResult.ErrorMessage ?? "DNS verification failed. Check your CNAME and TXT records.");
        }

        // Runs on both branches, so a recorded failure also stamps the modifying user.
        documentation.SetModified(request.ModifiedByUserId);

        try
        {
            // If two requests pass the duplicate check at the same time, a unique-constraint
            // violation raised here is turned into the same conflict error as the pre-check.
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (ex.IsUniqueConstraintViolation())
        {
            throw new ConflictException(
                $"The domain '{documentation.CustomDomain}' is already in use by another documentation.",
                "DOMAIN_ALREADY_IN_USE");
        }

        // The status is read after MarkDnsVerified or FailCustomDomain, so it reflects the saved
        // state. ErrorMessage is the raw check result, which may be null even when a default
        // failure text was stored.
        return new VerifyCustomDomainResult(
            dnsResult.IsFullyVerified,
            dnsResult.CnameValid,
            dnsResult.TxtValid,
            dnsResult.CnameTarget,
            dnsResult.TxtValue,
            dnsResult.ErrorMessage,
            documentation.CustomDomainStatus.ToString());
    }
}
