/*
 * Builds the public URLs for one documentation row from its domain settings, the owning
 * organization's slug from the identity module and the project's slug from the projects database.
 * A path-style fallback URL is always produced. The canonical URL is chosen by later assignments
 * overwriting earlier ones: first the portal subdomain on the configured public host, then an
 * active custom domain, then a per-project override from options. Missing documentation,
 * organization or project rows raise InvalidOperationException.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public class PortalUrlService : IPortalUrlService
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;
    private readonly PortalOptions _portalOptions;

    public PortalUrlService(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule,
        IOptions<PortalOptions> portalOptions)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
        _portalOptions = portalOptions.Value;
    }

    public async Task<PortalUrlInfo> GetPortalUrlAsync(long documentationId, CancellationToken ct = default)
    {
        // Soft-deleted rows are filtered explicitly because IgnoreQueryFilters removes the global
        // filters; only the five domain-related columns are fetched.
        var doc = await _dbContext.Documentations
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(d => d.Id == documentationId && !d.IsDeleted)
            .Select(d => new
            {
                d.OrganizationId,
                d.ProjectId,
                d.CustomDomain,
                d.CustomDomainStatus,
                d.PortalSubdomain,
            })
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"Documentation {documentationId} not found.");

        var orgSlug = await _identityModule.GetOrganizationSlugAsync(doc.OrganizationId, ct)
            ?? throw new InvalidOperationException($"Organization {doc.OrganizationId} not found.");

        var projectSlug = await _projectsDbContext.Projects
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(p => p.Id == doc.ProjectId && !p.IsDeleted)
            .Select(p => p.Slug)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"Project {doc.ProjectId} not found.");

        var fallback = $"https://{orgSlug}.qualetro.app/{projectSlug}";

        string? canonical = null;

        // Platform host when both a portal subdomain and a public host are set.
        var platformHost = _portalOptions.PublicHost;
        if (!string.IsNullOrWhiteSpace(doc.PortalSubdomain) && !string.IsNullOrWhiteSpace(platformHost))
            canonical = $"https://{doc.PortalSubdomain}.{platformHost.Trim().TrimEnd('.')}";

        // An active custom domain takes precedence.
        if (doc.CustomDomainStatus == Qualetro.Modules.Documentation.Domain.Enums.CustomDomainStatus.Active
            && !string.IsNullOrEmpty(doc.CustomDomain))
        {
            canonical = $"https://{doc.CustomDomain}";
        }

        // Override keys take the form "org/project"; a blank value is ignored, and a trailing
        // slash is dropped from a used one, which then wins over both earlier choices.
        if (_portalOptions.CanonicalBaseUrlOverrides.TryGetValue($"{orgSlug}/{projectSlug}", out var overrideUrl)
            && !string.IsNullOrWhiteSpace(overrideUrl))
        {
            canonical = overrideUrl.TrimEnd('/');
        }

        // Canonical stays null when no subdomain-with-host, active custom domain or override
        // applies.
        return new PortalUrlInfo(canonical, fallback, orgSlug, projectSlug);
    }
}
