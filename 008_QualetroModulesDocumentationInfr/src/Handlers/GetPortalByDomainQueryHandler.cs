/*
 * Works out which documentation portal a request is aimed at and returns its public id, a
 * "portals/{id}" path and the organization and project slugs, or null when nothing matches. Handle
 * picks one lookup by input priority: custom domain, then portal subdomain, then an organization
 * and project slug pair. Once an input is non-empty, its lookup's answer is final, even when it is
 * null. Each lookup bypasses global query filters and excludes soft-deleted rows itself.
 * Organization slugs come from the identity module, while project rows come from the projects
 * context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalByDomain;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalByDomainQueryHandler : IQueryHandler<GetPortalByDomainQuery, GetPortalByDomainResult?>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public GetPortalByDomainQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    /// <summary>
    /// The first non-empty field decides the path. For example, a request with both Domain and
    /// Subdomain set resolves only by Domain and never falls back to Subdomain.
    /// </summary>
    public async Task<GetPortalByDomainResult?> Handle(
        GetPortalByDomainQuery request,
        CancellationToken cancellationToken)
    {
        // If a custom domain is provided, resolve by custom domain
        if (!string.IsNullOrEmpty(request.Domain))
        {
            return await ResolveByCustomDomainAsync(request.Domain, cancellationToken);
        }

        // If just a subdomain is provided (for portal wildcard subdomain), look up by portal subdomain
        if (!string.IsNullOrEmpty(request.Subdomain))
        {
            return await ResolveByPortalSubdomainAsync(request.Subdomain, cancellationToken);
        }

        // If orgSlug + projectSlug are provided (/{orgSlug}/{projectSlug} routing)
        if (!string.IsNullOrEmpty(request.OrgSlug) && !string.IsNullOrEmpty(request.ProjectSlug))
        {
            return await ResolveBySubdomainAsync(request.OrgSlug, request.ProjectSlug, cancellationToken);
        }

        // Reached when no input is given, or when only one of OrgSlug and ProjectSlug is present.
        return null;
    }

    private async Task<GetPortalByDomainResult?> ResolveByCustomDomainAsync(
        string domain,
        CancellationToken ct)
    {
        // The incoming domain is lowercased before the equality test, so a request for
        // "Docs.Example.com" matches only a stored value of "docs.example.com". Only portals whose
        // custom domain status is Active qualify.
        var doc = await _dbContext.Documentations
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(d => d.CustomDomain == domain.ToLowerInvariant()
                     && d.CustomDomainStatus == Qualetro.Modules.Documentation.Domain.Enums.CustomDomainStatus.Active
                     && !d.IsDeleted)
            .Select(d => new { d.PublicId, d.ProjectId, d.OrganizationId })
            .FirstOrDefaultAsync(ct);

        if (doc is null)
            return null;

        // Both slugs are needed for the result, so a missing organization slug or a soft-deleted
        // project makes the whole lookup return null.
        var orgSlug = await _identityModule.GetOrganizationSlugAsync(doc.OrganizationId, ct);
        var projectSlug = await _projectsDbContext.Projects
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(p => p.Id == doc.ProjectId && !p.IsDeleted)
            .Select(p => p.Slug)
            .FirstOrDefaultAsync(ct);

        if (orgSlug is null || projectSlug is null)
            return null;

        // The path is built from the public id alone, for example "portals/abc".
        return new GetPortalByDomainResult(
            doc.PublicId,
            $"portals/{doc.PublicId}",
            orgSlug,
            projectSlug);
    }

    /// <summary>
    /// This follows the same steps as the custom-domain lookup. It matches on the lowercased portal
    /// subdomain label and needs PortalEnabled rather than an Active custom-domain status.
    /// </summary>
    private async Task<GetPortalByDomainResult?> ResolveByPortalSubdomainAsync(
        string subdomain,
        CancellationToken ct)
    {
        var label = subdomain.ToLowerInvariant();
        var doc = await _dbContext.Documentations
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(d => d.PortalSubdomain == label
                     && d.PortalEnabled
                     && !d.IsDeleted)
            .Select(d => new { d.PublicId, d.ProjectId, d.OrganizationId })
            .FirstOrDefaultAsync(ct);

        if (doc is null)
            return null;

        var orgSlug = await _identityModule.GetOrganizationSlugAsync(doc.OrganizationId, ct);
        var projectSlug = await _projectsDbContext.Projects
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(p => p.Id == doc.ProjectId && !p.IsDeleted)
            .Select(p => p.Slug)
            .FirstOrDefaultAsync(ct);

        if (orgSlug is null || projectSlug is null)
            return null;

        return new GetPortalByDomainResult(
            doc.PublicId,
            $"portals/{doc.PublicId}",
            orgSlug,
            projectSlug);
    }

    private async Task<GetPortalByDomainResult?> ResolveBySubdomainAsync(
        string orgSlug,
        string projectSlug,
        CancellationToken ct)
    {
        // The match on project slug is an equality test with no lowercasing here, unlike the
        // organization slug check below.
        var projects = await _projectsDbContext.Projects
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(p => p.Slug == projectSlug && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .ToListAsync(ct);

        // Only a project whose organization's slug matches, ignoring case, resolves; project slugs
        // are unique only within an organization, so every project with this slug is tried.
        var project = projects.FirstOrDefault();
        // Each candidate costs one identity call, and project is overwritten each pass. Suppose
        // slug "docs" exists in organizations "a" and "b" and the request names "B". The first
        // candidate gives null, the second matches, and the loop stops. With no candidates the
        // loop is skipped and project stays null.
        foreach (var candidate in projects)
        {
            var orgSlugMatch = await _identityModule.GetOrganizationSlugAsync(candidate.OrganizationId, ct);
            project = string.Equals(orgSlugMatch, orgSlug, StringComparison.OrdinalIgnoreCase) ? candidate : null;
            if (project is not null)
                break;
        }

        if (project is null)
            return null;

        // Only a portal-enabled, non-deleted documentation for the chosen project counts. If
        // several exist, the first row returned is used.
        var doc = await _dbContext.Documentations
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(d => d.ProjectId == project.Id && d.PortalEnabled && !d.IsDeleted)
            .Select(d => new { d.PublicId })
            .FirstOrDefaultAsync(ct);

        if (doc is null)
            return null;

        // The slugs are echoed exactly as the request supplied them. A request for "ACME" returns
        // "ACME", not the stored casing.
        return new GetPortalByDomainResult(
            doc.PublicId,
            $"portals/{doc.PublicId}",
            orgSlug,
            projectSlug);
    }
}
