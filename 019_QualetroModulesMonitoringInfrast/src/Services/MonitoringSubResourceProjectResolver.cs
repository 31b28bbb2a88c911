using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Resolves the owning project for Monitoring's per-resource project-membership
/// checks.
///
/// A null project id means the resource is org-wide and skips the membership
/// check by convention; unknown or cross-org ids resolve to null as well.
///
/// Each resolver is a bare, untracked org-scoped ownership lookup; the probe
/// queries are extracted to static builders so they can be shape-checked
/// without a live context.
///
/// Only the six concrete monitoring resources are supported. Any other
/// resource kind throws, never a silent allow.
/// </summary>
[ResolvesProjectResource(
    ProjectScopedResource.Monitor,
    ProjectScopedResource.AlertPolicy,
    ProjectScopedResource.MonitorAlert,
    ProjectScopedResource.Incident,
    ProjectScopedResource.AlertPolicyAssignment,
    ProjectScopedResource.MaintenanceWindow)]
public sealed class MonitoringSubResourceProjectResolver : ISubResourceProjectResolver
{
    /// <summary>
    /// The projects context and the ApiDesign module are only used for maintenance windows scoped
    /// to an environment or an API spec, whose projects live in other modules.
    /// </summary>
    private readonly MonitoringDbContext _db;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IApiDesignModule _apiDesignModule;

    /// <summary>
    /// The three dependencies are only stored; no lookup runs until ResolveProjectIdAsync is
    /// called.
    /// </summary>
    public MonitoringSubResourceProjectResolver(
        MonitoringDbContext db,
        ProjectsDbContext projectsDb,
        IApiDesignModule apiDesignModule)
    {
        _db = db;
        _projectsDb = projectsDb;
        _apiDesignModule = apiDesignModule;
    }

    /// <summary>
    /// Resolves the project id of the monitoring resource identified by the
    /// external PublicId within the caller's organization. Null when the
    /// resource is org-wide, and for unknown or cross-org ids.
    /// </summary>
    public async Task<long?> ResolveProjectIdAsync(
        ProjectScopedResource resource,
        Guid publicId,
        long organizationId,
        CancellationToken ct = default) => resource switch
        {
            ProjectScopedResource.Monitor => await BuildMonitorQuery(_db, publicId, organizationId)
                .FirstOrDefaultAsync(ct),
            ProjectScopedResource.AlertPolicy => await BuildAlertPolicyQuery(_db, publicId, organizationId)
                .FirstOrDefaultAsync(ct),
            ProjectScopedResource.MonitorAlert => await BuildMonitorAlertQuery(_db, publicId, organizationId)
                .FirstOrDefaultAsync(ct),
            ProjectScopedResource.Incident => await BuildIncidentQuery(_db, publicId, organizationId)
                .FirstOrDefaultAsync(ct),
            ProjectScopedResource.AlertPolicyAssignment =>
                await BuildAlertPolicyAssignmentQuery(_db, publicId, organizationId)
                    .FirstOrDefaultAsync(ct),
            ProjectScopedResource.MaintenanceWindow =>
                await ResolveMaintenanceWindowAsync(publicId, organizationId, ct),
            _ => throw new NotSupportedException(
                $"{nameof(MonitoringSubResourceProjectResolver)} does not resolve {resource}.")
        };

    // ---- Shape-checkable query builders -----------------------------------
    // Org ownership is asserted in-query and soft-deleted rows are out of
    // scope. Each builder is a bare untracked org-scoped ownership lookup.

    public static IQueryable<long?> BuildMonitorQuery(
        MonitoringDbContext db, Guid publicId, long organizationId) =>
        db.Monitors.AsNoTracking()
            .Where(m => m.PublicId == publicId
                        && m.OrganizationId == organizationId
                        && !m.IsDeleted)
            .Select(m => (long?)m.ProjectId);

    /// <summary>
    /// A policy with a null ProjectId is org-wide. FirstOrDefaultAsync returns null both for that
    /// and for no matching row, so callers cannot tell the two apart.
    /// </summary>
    public static IQueryable<long?> BuildAlertPolicyQuery(
        MonitoringDbContext db, Guid publicId, long organizationId) =>
        db.AlertPolicies.AsNoTracking()
            .Where(p => p.PublicId == publicId
                        && p.OrganizationId == organizationId
                        && !p.IsDeleted)
            .Select(p => (long?)p.ProjectId);

    /// <summary>
    /// A monitor alert is project-scoped through its monitor; org-scope is
    /// asserted on the owning monitor as well as the alert itself.
    /// </summary>
    public static IQueryable<long?> BuildMonitorAlertQuery(
        MonitoringDbContext db, Guid publicId, long organizationId) =>
        from a in db.MonitorAlerts.AsNoTracking()
        join m in db.Monitors.AsNoTracking() on a.MonitorId equals m.Id
        where a.PublicId == publicId
              && a.OrganizationId == organizationId
              && m.OrganizationId == organizationId
              && !m.IsDeleted
        select (long?)m.ProjectId;

    /// <summary>
    /// Same shape as the monitor-alert lookup: the incident carries no project of its own, so the
    /// project comes from the joined monitor. A deleted monitor makes the incident resolve to null
    /// even if the incident row itself still matches.
    /// </summary>
    public static IQueryable<long?> BuildIncidentQuery(
        MonitoringDbContext db, Guid publicId, long organizationId) =>
        from i in db.Incidents.AsNoTracking()
        join m in db.Monitors.AsNoTracking() on i.MonitorId equals m.Id
        where i.PublicId == publicId
              && i.OrganizationId == organizationId
              && m.OrganizationId == organizationId
              && !m.IsDeleted
        select (long?)m.ProjectId;

    /// <summary>
    /// An alert-policy assignment link is project-scoped through its alert
    /// policy; org-scope is asserted on both the link and the owning policy.
    /// </summary>
    public static IQueryable<long?> BuildAlertPolicyAssignmentQuery(
        MonitoringDbContext db, Guid publicId, long organizationId) =>
        from a in db.AlertPolicyAssignments.AsNoTracking()
        join p in db.AlertPolicies.AsNoTracking() on a.AlertPolicyId equals p.Id
        where a.PublicId == publicId
              && a.OrganizationId == organizationId
              && !a.IsDeleted
              && p.OrganizationId == organizationId
              && !p.IsDeleted
        select (long?)p.ProjectId;

    /// <summary>
    /// Maintenance windows are project-scoped for environment and apispec
    /// scopes, which resolve cross-module; monitor-scoped rows use the
    /// monitor's project when it has one. Any other scope is org-wide.
    /// </summary>
    private async Task<long?> ResolveMaintenanceWindowAsync(
        Guid publicId,
        long organizationId,
        CancellationToken ct)
    {
        // Projects only the four fields the scope switch reads. Soft-deleted windows and windows
        // of another organization are filtered here, so they fall through to null below like
        // unknown ids.
        var window = await _db.MaintenanceWindows.AsNoTracking()
            .Where(w => w.PublicId == publicId
                        && w.OrganizationId == organizationId
                        && !w.IsDeleted)
            .Select(w => new
            {
                w.Scope,
                w.MonitorId,
                w.EnvironmentId,
                w.ApiSpecId
            })
            .FirstOrDefaultAsync(ct);

        // An unknown, deleted or cross-org window yields null, which callers treat as org-wide; no
        // further lookups run.
        if (window is null)
        {
            return null;
        }

        // A scope whose target id is null resolves to null rather than throwing, so a per-monitor
        // window without a monitor skips the membership check. Unlisted scopes also resolve to
        // null.
        return window.Scope switch
        {
            MaintenanceWindowScope.Monitor => window.MonitorId is long monitorId
                ? await BuildMaintenanceWindowMonitorScopeQuery(
                        _db, monitorId, organizationId)
                    .FirstOrDefaultAsync(ct)
                : null,
            MaintenanceWindowScope.Environment => window.EnvironmentId is long environmentId
                ? await _projectsDb.Environments.AsNoTracking()
                    .Where(e => e.Id == environmentId)
                    .Join(
                        _projectsDb.Projects.AsNoTracking()
                            .Where(p => p.OrganizationId == organizationId),
                        e => e.ProjectId,
                        p => p.Id,
                        (e, p) => (long?)p.Id)
                    .FirstOrDefaultAsync(ct)
                : null,
            MaintenanceWindowScope.ApiSpec => window.ApiSpecId is long apiSpecId
                ? await _apiDesignModule.GetProjectIdBySpecIdAsync(
                    apiSpecId, organizationId, ct)
                : null,
            _ => null
        };
    }

    /// <summary>
    /// Looks up the monitor by internal id, not PublicId, because the window stores the foreign
    /// key. Org and soft-delete are re-checked here, so a window pointing at a deleted or foreign
    /// monitor resolves to null.
    /// </summary>
    public static IQueryable<long?> BuildMaintenanceWindowMonitorScopeQuery(
        MonitoringDbContext db,
        long monitorId,
        long organizationId) =>
        db.Monitors.AsNoTracking()
            .Where(m => m.Id == monitorId
                        && m.OrganizationId == organizationId
                        && !m.IsDeleted)
            .Select(m => (long?)m.ProjectId);
}
