/*
 * Maps a resource kind and public id to the owning project id within one organization. Each kind
 * has a public static query builder that filters by organization and soft deletion and projects
 * the project id as a nullable long. The resolver picks the builder by kind and takes the first
 * row. A null result means no matching row was found.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// The attribute lists the same three kinds that the switch handles. Any other kind reaching
/// ResolveProjectIdAsync throws NotSupportedException.
/// </summary>
[ResolvesProjectResource(
    ProjectScopedResource.ApiSpecification,
    ProjectScopedResource.Endpoint,
    ProjectScopedResource.GovernanceAlert)]
public sealed class ApiDesignSubResourceProjectResolver : ISubResourceProjectResolver
{
    /// <summary>
    /// This context is used only for read-only, untracked queries.
    /// </summary>
    private readonly ApiDesignDbContext _db;

    public ApiDesignSubResourceProjectResolver(ApiDesignDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null when no live row matches the public id in the organization. Examples are a
    /// soft-deleted endpoint, or an endpoint whose specification is deleted or belongs to another
    /// organization.
    /// </summary>
    public async Task<long?> ResolveProjectIdAsync(
        ProjectScopedResource resource,
        Guid publicId,
        long organizationId,
        CancellationToken ct = default)
    {
        // Projecting to long? makes FirstOrDefaultAsync return null rather than 0 when nothing
        // matches. Callers can therefore tell a missing row from a real project id.
        return resource switch
        {
            ProjectScopedResource.ApiSpecification
                => await BuildApiSpecificationQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.Endpoint
                => await BuildEndpointQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.GovernanceAlert
                => await BuildGovernanceAlertQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            _ => throw new NotSupportedException($"{nameof(ApiDesignSubResourceProjectResolver)} does not resolve {resource}.")
        };
    }

    /// <summary>ApiSpecification sits directly under Project:
    /// <c>ApiSpecification → Project.ProjectId</c>.</summary>
    public static IQueryable<long?> BuildApiSpecificationQuery(
        ApiDesignDbContext db, Guid publicId, long organizationId)
        => db.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == publicId
                        && s.OrganizationId == organizationId && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId);

    /// <summary>
    /// Endpoint routes Project → ApiSpecification → Endpoint.
    /// </summary>
    public static IQueryable<long?> BuildEndpointQuery(
        ApiDesignDbContext db, Guid publicId, long organizationId)
        => db.Endpoints.AsNoTracking()
            .Join(db.ApiSpecifications.AsNoTracking(), e => e.ApiSpecificationId, s => s.Id,
                (e, s) => new { e, s })
            .Where(x => x.e.PublicId == publicId && x.e.OrganizationId == organizationId
                        && !x.e.IsDeleted
                        && x.s.OrganizationId == organizationId && !x.s.IsDeleted)
            .Select(x => (long?)x.s.ProjectId);

    /// <summary>
    /// GovernanceAlert routes Project → ApiSpecification → GovernanceAlert.
    /// </summary>
    public static IQueryable<long?> BuildGovernanceAlertQuery(
        ApiDesignDbContext db, Guid publicId, long organizationId)
        => db.GovernanceAlerts.AsNoTracking()
            .Join(db.ApiSpecifications.AsNoTracking(), a => a.ApiSpecificationId, s => s.Id,
                (a, s) => new { a, s })
            .Where(x => x.a.PublicId == publicId && x.a.OrganizationId == organizationId
                        && x.s.OrganizationId == organizationId && !x.s.IsDeleted)
            .Select(x => (long?)x.s.ProjectId);
}
