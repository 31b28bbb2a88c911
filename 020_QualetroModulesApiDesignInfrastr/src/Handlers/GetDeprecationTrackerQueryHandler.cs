/*
 * Builds one organization's deprecation tracker list from two database contexts. Project ids come
 * from the projects context, and specifications, active deprecation plans, spec versions and
 * endpoints come from the API design context, with the joins done in memory over small projected
 * lists. Items are added in three passes (flagged versions, deprecated endpoints, then plans
 * awaiting approval) and the combined list is sorted at the end. Items with a day count come
 * first, nearest sunset first, and ties and dateless items are ordered newest deprecation date
 * first; for example 3, 10, then null.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationTracker;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Builds the Deprecation Tracker by scanning SpecVersion and Endpoint tables
/// for Deprecated / PendingApproval items and joining with DeprecationPlans.
///
/// Sort order: deprecated items with a sunset date approaching first (days_until_sunset ASC),
/// then by date_deprecated DESC.
/// </summary>
public class GetDeprecationTrackerQueryHandler
    : IQueryHandler<GetDeprecationTrackerQuery, IReadOnlyList<DeprecationItemDto>>
{
    /// <summary>
    /// The two contexts are queried one after the other, and id lists from the first are
    /// materialized before they filter queries on the second.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDeprecationTrackerQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    /// <summary>
    /// Returns an empty array, not null, when the organization has no live projects or no live
    /// specifications.
    /// </summary>
    public async Task<IReadOnlyList<DeprecationItemDto>> Handle(
        GetDeprecationTrackerQuery request, CancellationToken cancellationToken)
    {
        // Get projects for this org
        var projects = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => new { p.Id, p.PublicId })
            .ToListAsync(cancellationToken);

        // Internal ids drive every later Contains filter, and public ids are only copied into the
        // output records.
        var projectIds = projects.Select(p => p.Id).ToList();

        // Returning early here and after the specification query skips every remaining database
        // round trip.
        if (projectIds.Count == 0)
            return Array.Empty<DeprecationItemDto>();

        // Only live specifications of the organization's projects are kept, so every later item
        // belongs to one of them.
        var specs = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id, s.PublicId, s.Name, s.ProjectId })
            .ToListAsync(cancellationToken);

        if (specs.Count == 0)
            return Array.Empty<DeprecationItemDto>();

        var specIds = specs.Select(s => s.Id).ToList();

        var items = new List<DeprecationItemDto>();

        // Active deprecation plans for these projects, keyed by entity
        var deprecatedVersions = await _dbContext.DeprecationPlans
            .AsNoTracking()
            .Where(d => projectIds.Contains(d.ProjectId) &&
                        d.Phase != DeprecationPhase.Cancelled &&
                        d.Phase != DeprecationPhase.Retired &&
                        d.Phase != DeprecationPhase.Rejected)
            .Select(d => new { d.EntityType, d.EntityId, d.Phase, d.PublicId, d.SunsetAt, d.CreatedAt })
            .ToListAsync(cancellationToken);

        // ToDictionary throws on a duplicate key, so this relies on each entity having at most one
        // plan outside the cancelled, retired and rejected phases.
        var planMap = deprecatedVersions.ToDictionary(p => (p.EntityType, p.EntityId));

        // ── 1. Deprecated SpecVersions (not soft-deleted, deprecated or with a sunset date) ─
        var specVersions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId) && !v.IsDeleted &&
                        (v.Status == VersionStatus.Deprecated || v.SunsetAt != null))
            .Select(v => new
            {
                v.Id,
                v.ApiSpecificationId,
                v.PublicId,
                v.VersionNumber,
                v.SunsetAt,
                v.DeprecatedAt,
                v.CreatedAt
            })
            .ToListAsync(cancellationToken);

        foreach (var version in specVersions)
        {
            // First cannot fail here: versions were filtered by specIds, and specs were filtered
            // by projectIds, so both lookups always find a match.
            var spec = specs.First(s => s.Id == version.ApiSpecificationId);
            var project = projects.First(p => p.Id == spec.ProjectId);
            // A version can be listed without a plan. In that case the phase and plan id stay
            // null and the sunset is the version's own; with a plan it is the plan's.
            planMap.TryGetValue(("specVersion", version.Id), out var plan);
            var sunsetAt = plan?.SunsetAt.UtcDateTime ?? version.SunsetAt;
            // The cast truncates toward zero, so 2.9 days left gives 2 and half a day past the
            // sunset gives 0; only a full day overdue gives a negative count.
            var daysUntilSunset = sunsetAt.HasValue
                ? (int)(sunsetAt.Value - DateTime.UtcNow).TotalDays
                : (int?)null;

            // Deprecation date falls back to creation time when the version was never stamped as
            // deprecated.
            items.Add(new DeprecationItemDto(
                project.PublicId,
                spec.PublicId,
                spec.Name,
                "version",
                version.PublicId,
                null,
                null,
                version.VersionNumber,
                sunsetAt,
                daysUntilSunset,
                version.DeprecatedAt ?? version.CreatedAt,
                plan?.Phase.ToString().ToLowerInvariant(),
                plan?.PublicId));
        }

        // ── 2. Deprecated Endpoints ────────────────────────────────────────────
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => specIds.Contains(e.ApiSpecificationId) && !e.IsDeleted && e.IsDeprecated)
            .Select(e => new
            {
                e.Id,
                e.ApiSpecificationId,
                e.PublicId,
                e.Path,
                e.Method,
                e.CreatedAt,
                e.ModifiedAt
            })
            .ToListAsync(cancellationToken);

        foreach (var endpoint in endpoints)
        {
            var spec = specs.First(s => s.Id == endpoint.ApiSpecificationId);
            var project = projects.First(p => p.Id == spec.ProjectId);

            // Endpoints carry no sunset of their own, so without a plan both the sunset and the
            // day count are null and the item sorts after all dated ones.
            planMap.TryGetValue(("endpoint", endpoint.Id), out var plan);

            // Method is upper-cased and phase lower-cased, matching the casing used for versions
            // and for the pending entries below.
            items.Add(new DeprecationItemDto(
                project.PublicId,
                spec.PublicId,
                spec.Name,
                "endpoint",
                endpoint.PublicId,
                endpoint.Path,
                endpoint.Method.ToString().ToUpperInvariant(),
                null,
                plan?.SunsetAt.UtcDateTime,
                plan != null ? (int)(plan.SunsetAt - DateTimeOffset.UtcNow).TotalDays : null,
                endpoint.ModifiedAt ?? endpoint.CreatedAt,
                plan?.Phase.ToString().ToLowerInvariant(),
                plan?.PublicId));
        }

        // ── 3. Include pending approval plans ──────────────────────────────────
        var pendingPlans = deprecatedVersions
            .Where(p => p.Phase == DeprecationPhase.PendingApproval)
            .ToList();

        // Pending ids are split by entity type so each table is queried once instead of once per
        // plan.
        var pendingVersionIds = pendingPlans
            .Where(p => p.EntityType == "specVersion")
            .Select(p => p.EntityId).ToList();

        var pendingEndpointIds = pendingPlans
            .Where(p => p.EntityType == "endpoint")
            .Select(p => p.EntityId).ToList();

        // Load the spec versions and endpoints targeted by pending plans
        var pendingVersions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => pendingVersionIds.Contains(v.Id) && !v.IsDeleted)
            .Select(v => new { v.Id, v.ApiSpecificationId, v.PublicId, v.VersionNumber })
            .ToListAsync(cancellationToken);

        // Soft-deleted targets are excluded here, which makes their plans drop out in the loop
        // below.
        var pendingEndpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => pendingEndpointIds.Contains(e.Id) && !e.IsDeleted)
            .Select(e => new { e.Id, e.ApiSpecificationId, e.PublicId, e.Path, e.Method })
            .ToListAsync(cancellationToken);

        // Every pending plan always has a sunset, so these entries always get a day count and sort
        // among the dated items.
        foreach (var plan in pendingPlans)
        {
            // Computed before the entity type is checked, using the same truncation as above; for
            // example a sunset 1.5 days ago gives -1.
            var daysUntilSunset = (int)(plan.SunsetAt - DateTimeOffset.UtcNow).TotalDays;

            if (plan.EntityType == "specVersion")
            {
                var version = pendingVersions.FirstOrDefault(v => v.Id == plan.EntityId);
                // Skipped when the version was soft-deleted or otherwise not loaded by the pending
                // query.
                if (version is null) continue;
                var spec = specs.FirstOrDefault(s => s.Id == version.ApiSpecificationId);
                // Skipped when the version's specification is not among this organization's live
                // specifications.
                if (spec is null) continue;
                var project = projects.First(p => p.Id == spec.ProjectId);

                items.Add(new DeprecationItemDto(
                    project.PublicId, spec.PublicId, spec.Name, "version",
                    version.PublicId, null, null, version.VersionNumber,
                    plan.SunsetAt.UtcDateTime, daysUntilSunset, plan.CreatedAt,
                    "pendingapproval", plan.PublicId));
            }
            else
            {
                // This branch handles every type other than "specVersion", but pendingEndpoints
                // holds only ids from endpoint plans, so plans of any other type find nothing and
                // are skipped.
                var endpoint = pendingEndpoints.FirstOrDefault(e => e.Id == plan.EntityId);
                if (endpoint is null) continue;
                var spec = specs.FirstOrDefault(s => s.Id == endpoint.ApiSpecificationId);
                if (spec is null) continue;
                var project = projects.First(p => p.Id == spec.ProjectId);

                // For pending entries the plan's creation time stands in as the deprecation date
                // used by the final descending sort.
                items.Add(new DeprecationItemDto(
                    project.PublicId, spec.PublicId, spec.Name, "endpoint",
                    endpoint.PublicId, endpoint.Path, endpoint.Method.ToString().ToUpperInvariant(),
                    null, plan.SunsetAt.UtcDateTime, daysUntilSunset, plan.CreatedAt,
                    "pendingapproval", plan.PublicId));
            }
        }

        // Sort: items with sunset dates first (by days_until_sunset ASC),
        // then by deprecated_at DESC
        return items
            .OrderBy(r => r.DaysUntilSunset.HasValue ? 0 : 1)
            .ThenBy(r => r.DaysUntilSunset ?? int.MaxValue)
            .ThenByDescending(r => r.DeprecatedAt)
            .ToList();
    }
}
