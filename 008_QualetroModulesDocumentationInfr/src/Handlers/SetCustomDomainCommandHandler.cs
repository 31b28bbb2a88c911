/*
 * Validates a custom hostname for a documentation portal, records it, and returns the DNS records
 * the owner must create. Handle normalizes the input and rejects malformed or reserved hosts, then
 * loads the portal within its project. It returns early when the same domain is already in
 * progress. Otherwise it runs the billing limit and paid-plan checks and refuses a host that is
 * already verified on another portal, then applies the domain and saves. BuildResult builds the
 * response from the entity's state and the configured CNAME target.
 */
using System.Text.RegularExpressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Documentation.Application.Commands.SetCustomDomain;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public partial class SetCustomDomainCommandHandler : ICommandHandler<SetCustomDomainCommand, SetCustomDomainResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBillingModule _billing;
    /// <summary>
    /// Read once from the Front Door options at construction and copied into every result
    /// BuildResult produces.
    /// </summary>
    private readonly string _cnameTarget;

    private static readonly string[] ReservedDomainSuffixes =
        ["qualetro.dev", "qualetro.app", "qualetro.io"];

    public SetCustomDomainCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBillingModule billing,
        IOptions<AzureFrontDoorOptions> frontDoorOptions)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _billing = billing;
        _cnameTarget = frontDoorOptions.Value.CnameTarget;
    }

    public async Task<SetCustomDomainResult> Handle(
        SetCustomDomainCommand request,
        CancellationToken cancellationToken)
    {
        // Normalizing before the regex lets input like ' Docs.Example.COM ' pass and be stored as
        // 'docs.example.com', since the pattern allows only lowercase.
        var domain = request.CustomDomain.Trim().ToLowerInvariant();

        if (!DomainRegex().IsMatch(domain))
            throw new ValidationException(
                "Invalid domain format. Expected a valid hostname like 'docs.example.com'.",
                "INVALID_DOMAIN_FORMAT");

        // The check matches the bare suffix or a dot-prefixed one, so "api.qualetro.dev" is
        // rejected while "myqualetro.dev" is allowed.
        if (ReservedDomainSuffixes.Any(suffix =>
                domain == suffix || domain.EndsWith("." + suffix, StringComparison.Ordinal)))
            throw new ValidationException(
                "This domain is reserved and cannot be used as a custom domain.",
                "RESERVED_DOMAIN");

        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Repeating a request for the current domain with any status other than None returns the
        // stored state without billing checks or a save.
        if (documentation.CustomDomain == domain
            && documentation.CustomDomainStatus != Domain.Enums.CustomDomainStatus.None)
        {
            return BuildResult(documentation);
        }

        // An unverified domain can be replaced directly; only a verified one must be removed
        // first.
        if (documentation.CustomDomain != domain && documentation.CustomDomainVerified)
            throw new ConflictException(
                $"This portal already has a custom domain ('{documentation.CustomDomain}'). " +
                    "Remove it before setting a different one.",
                "DOMAIN_CHANGE_REQUIRES_REMOVE");

        // This portal is excluded, so its own current or pending domain is not counted toward the
        // organization's total.
        var activeDomainsCount = await _dbContext.Documentations
            .CountAsync(d => d.OrganizationId == documentation.OrganizationId
                && d.Id != documentation.Id
                && d.CustomDomainStatus != Domain.Enums.CustomDomainStatus.None
                && !d.IsDeleted, cancellationToken);

        await _billing.CheckLimitAsync(documentation.OrganizationId, "custom_domains", activeDomainsCount, cancellationToken);
        await CustomDomainPaidPlanGuard.EnsurePaidPlanAsync(_billing, documentation.OrganizationId, cancellationToken);

        // IgnoreQueryFilters lifts any global filters on the context so rows they would hide are
        // checked too; deleted rows are still excluded, and only verified domains count as taken.
        var duplicateDomain = await _dbContext.Documentations
            .IgnoreQueryFilters()
            .AnyAsync(d => d.CustomDomain == domain
                && d.Id != documentation.Id
                && d.CustomDomainVerified
                && !d.IsDeleted, cancellationToken);

        if (duplicateDomain)
            throw new ConflictException(
                $"The domain '{domain}' is already configured for another documentation.",
                "DOMAIN_ALREADY_IN_USE");

        documentation.SetCustomDomain(domain);
        documentation.SetModified(request.ModifiedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return BuildResult(documentation);
    }

    /// <summary>
    /// Both callers reach this only after the domain matched or SetCustomDomain ran. For
    /// 'docs.example.com' with token T, the TXT host is '_qualetro-verify.docs.example.com' and the
    /// value is 'qualetro-verify=T'.
    /// </summary>
    private SetCustomDomainResult BuildResult(Domain.Entities.Documentation documentation)
        => new(
            CustomDomain: documentation.CustomDomain!,
            CustomDomainStatus: documentation.CustomDomainStatus.ToString(),
            DnsVerificationToken: documentation.DnsVerificationToken!,
            CnameTarget: _cnameTarget,
            TxtRecordHost: $"_qualetro-verify.{documentation.CustomDomain}",
            TxtRecordValue: $"qualetro-verify={documentation.DnsVerificationToken}");

    /// <summary>
    /// Each label is 1 to 63 characters and the first may not start or end with a hyphen. The last
    /// label must be two or more letters, so 'docs.example.com' passes while '-docs.example.com',
    /// 'localhost' and 'example.c1' fail.
    /// </summary>
    [GeneratedRegex(
        @"^(?!-)[a-z0-9-]{1,63}(?<!-)(\.[a-z0-9-]{1,63})*\.[a-z]{2,}$",
        RegexOptions.Compiled)]
    private static partial Regex DomainRegex();
}
