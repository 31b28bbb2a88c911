/*
 * Returns one project's non-deleted maintenance windows as enriched DTOs, newest start first,
 * optionally keeping only the active ones. Windows are stored per organization and point at a
 * monitor, an environment or an API spec rather than at a project. So all of the organization's
 * windows are loaded first and then narrowed in memory by checking whether any of their targets
 * belongs to the project. The monitor and environment checks take one query each, while each spec
 * is checked with its own call to the API design module. Enrichment then computes fields such as
 * IsActive against one captured time.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Queries.GetProjectMaintenanceWindows;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetProjectMaintenanceWindowsQueryHandler
    : IQueryHandler<GetProjectMaintenanceWindowsQuery, List<MaintenanceWindowDto>>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetProjectMaintenanceWindowsQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<List<MaintenanceWindowDto>> Handle(GetProjectMaintenanceWindowsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Captured once so every window is judged "active" against the same instant.
        var utcNow = DateTime.UtcNow;

        // Only the organization can be filtered in the database here, because project membership
        // depends on each window's target.
        var query = _dbContext.MaintenanceWindows.AsNoTracking()
            .Where(w => w.OrganizationId == request.OrganizationId && !w.IsDeleted);

        // This descending StartsAt order is the final order, because the later filter keeps the
        // list's sequence.
        var windows = await query.OrderByDescending(w => w.StartsAt).ToListAsync(cancellationToken);

        // Filter to only windows for this project's monitors, environments or API specs
        windows = await FilterToProjectAsync(windows, projectId, request.OrganizationId, cancellationToken);

        var dtos = await windows.EnrichWindowDtosAsync(utcNow,
            _dbContext, _projectsDbContext, _apiDesignModule, cancellationToken);
        // A repeating window holds placeholder StartsAt/EndsAt, so the filter takes the enrichment's IsActive.
        return request.ActiveOnly ? dtos.Where(d => d.IsActive).ToList() : dtos;
    }

    /// <summary>
    /// Keeps a window if at least one of its monitor, environment or spec ids belongs to projectId,
    /// so a window with none of these set is dropped. For example, a window whose monitor is in
    /// another project but whose environment is in this one is still kept.
    /// </summary>
    private async Task<List<MaintenanceWindow>> FilterToProjectAsync(
        List<MaintenanceWindow> windows, long projectId, long organizationId, CancellationToken ct)
    {
        var monitorIds = windows.Where(w => w.MonitorId.HasValue).Select(w => w.MonitorId!.Value).Distinct().ToList();
        // Empty id lists skip the round trip and yield an empty set, so no window matches on that
        // kind of target.
        var projectMonitorIds = monitorIds.Count > 0
            ? (await _dbContext.Monitors.AsNoTracking()
                .Where(m => monitorIds.Contains(m.Id) && m.ProjectId == projectId)
                .Select(m => m.Id)
                .ToListAsync(ct)).ToHashSet()
            : new HashSet<long>();

        var envIds = windows.Where(w => w.EnvironmentId.HasValue).Select(w => w.EnvironmentId!.Value).Distinct().ToList();
        var projectEnvIds = envIds.Count > 0
            ? (await _projectsDbContext.Environments.AsNoTracking()
                .Where(e => envIds.Contains(e.Id) && e.ProjectId == projectId)
                .Select(e => e.Id)
                .ToListAsync(ct)).ToHashSet()
            : new HashSet<long>();

        var specIds = windows.Where(w => w.ApiSpecId.HasValue).Select(w => w.ApiSpecId!.Value).Distinct().ToList();
        var projectSpecIds = new HashSet<long>();
        // Each distinct spec costs one awaited call in sequence. A spec that resolves to a
        // different project id is simply left out of the set.
        foreach (var specId in specIds)
        {
            var pid = await _apiDesignModule.GetProjectIdBySpecIdAsync(specId, organizationId, ct);
            if (pid == projectId) projectSpecIds.Add(specId);
        }

        return windows.Where(w =>
            (w.MonitorId.HasValue && projectMonitorIds.Contains(w.MonitorId.Value)) ||
            (w.EnvironmentId.HasValue && projectEnvIds.Contains(w.EnvironmentId.Value)) ||
            (w.ApiSpecId.HasValue && projectSpecIds.Contains(w.ApiSpecId.Value))
        ).ToList();
    }
}
