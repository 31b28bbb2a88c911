/*
 * Builds a read-only tree of a project's non-deleted monitors, grouped first by environment and
 * then by API spec, with status counts and maintenance flags at each level. Handle resolves the
 * project, loads its monitors, and then batch-loads three things: environment names from the
 * projects context, spec info from the API design module, and the organization's currently active
 * maintenance windows. All grouping, sorting and counting then happens in memory. AggregateStatus
 * reduces each group's statuses to one camelCase string.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorsGrouped;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using System.Text.Json;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitorsGroupedQueryHandler : IQueryHandler<GetMonitorsGroupedQuery, MonitorGroupedTreeDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetMonitorsGroupedQueryHandler(MonitoringDbContext dbContext, ProjectsDbContext projectsDbContext, IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<MonitorGroupedTreeDto> Handle(GetMonitorsGroupedQuery request, CancellationToken cancellationToken)
    {
        // Every later monitor query filters by this internal id, which is resolved from the public
        // id within the caller's organization.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var monitors = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.ProjectId == projectId && !m.IsDeleted)
            .OrderBy(m => m.Name)
            .ToListAsync(cancellationToken);

        // With no monitors, the environment, spec and maintenance lookups are skipped entirely.
        if (monitors.Count == 0)
        {
            return new MonitorGroupedTreeDto([], 0);
        }

        // Distinct ids let the environment query below run as one batch; monitors without an
        // environment are later grouped as "Ungrouped".
        var environmentIds = monitors
            .Where(m => m.EnvironmentId.HasValue)
            .Select(m => m.EnvironmentId!.Value)
            .Distinct()
            .ToList();

        // An id missing from this lookup later yields the name "Unknown" with a null public id.
        var environmentLookup = environmentIds.Count > 0
            ? await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => environmentIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => new { e.PublicId, e.Name }, cancellationToken)
            : new();

        var endpointIds = monitors
            .Where(m => m.EndpointId.HasValue)
            .Select(m => m.EndpointId!.Value)
            .Distinct()
            .ToList();

        // One call covers all endpoints; any endpoint absent from the result lands in the
        // "Unlinked" spec group.
        var specLookup = endpointIds.Count > 0
            ? await _apiDesignModule.GetSpecInfoByEndpointIdsAsync(endpointIds, cancellationToken)
            : new Dictionary<long, EndpointSpecInfoDto>();

        // The time is captured once, so every window is tested against the same instant, inclusive
        // at both ends. Windows are filtered by organization, not project, but below they are only
        // used for membership tests against this project's ids.
        var utcNow = DateTime.UtcNow;
        var activeMaintenanceWindows = await _dbContext.MaintenanceWindows
            .AsNoTracking()
            .Where(w => !w.IsDeleted && w.StartsAt <= utcNow && w.EndsAt >= utcNow && w.OrganizationId == request.OrganizationId)
            .ToListAsync(cancellationToken);

        // Windows are split into one set per scope; a window whose scope matches but whose target
        // id is null is dropped.
        var monitorIdsInMaintenance = new HashSet<long>(
            activeMaintenanceWindows.Where(w => w.Scope == MaintenanceWindowScope.Monitor && w.MonitorId.HasValue).Select(w => w.MonitorId!.Value));
        var envIdsInMaintenance = new HashSet<long>(
            activeMaintenanceWindows.Where(w => w.Scope == MaintenanceWindowScope.Environment && w.EnvironmentId.HasValue).Select(w => w.EnvironmentId!.Value));
        var specIdsInMaintenance = new HashSet<long>(
            activeMaintenanceWindows.Where(w => w.Scope == MaintenanceWindowScope.ApiSpec && w.ApiSpecId.HasValue).Select(w => w.ApiSpecId!.Value));

        // Groups that have an environment sort first, because true sorts before false when
        // descending, and are then ordered by name. For environments Prod, Dev and some monitors
        // with none, the order is Dev, Prod, Ungrouped.
        var environmentGroups = monitors
            .GroupBy(m => m.EnvironmentId)
            .OrderByDescending(g => g.Key.HasValue) 
            .ThenBy(g => g.Key.HasValue
                ? (environmentLookup.TryGetValue(g.Key!.Value, out var env) ? env.Name : "Unknown")
                : "Ungrouped")
            .Select(envGroup =>
            {
                var envId = envGroup.Key;
                string envName;
                Guid? envPublicId = null;

                if (envId.HasValue && environmentLookup.TryGetValue(envId.Value, out var env))
                {
                    envName = env.Name;
                    envPublicId = env.PublicId;
                }
                else
                {
                    envName = envId.HasValue ? "Unknown" : "Ungrouped";
                }

                // An environment-level window marks every spec group and monitor under this
                // environment.
                var envInMaintenance = envId.HasValue && envIdsInMaintenance.Contains(envId.Value);

                // The tuple key makes all unlinked monitors share a single (null, null,
                // "Unlinked") group, which sorts after the linked specs.
                var specGroups = envGroup
                .GroupBy(m =>
                {
                    if (m.EndpointId.HasValue && specLookup.TryGetValue(m.EndpointId.Value, out var spec))
                        return (Key: (Guid?)spec.SpecPublicId, SpecId: (long?)spec.SpecId, Name: spec.SpecName);
                    return (Key: (Guid?)null, SpecId: (long?)null, Name: "Unlinked");
                })
                .OrderByDescending(g => g.Key.Key.HasValue) // linked specs first
                .ThenBy(g => g.Key.Name)
                .Select(specGroup =>
                {
                    // Only linked groups carry a SpecId, so the "Unlinked" group can never be in
                    // spec maintenance.
                    var specInMaintenance = specGroup.Key.SpecId.HasValue && specIdsInMaintenance.Contains(specGroup.Key.SpecId.Value);

                    var monitorItems = specGroup
                        .OrderBy(m => m.Name)
                        .Select(m =>
                        {
                            // A monitor counts as in maintenance if its own window, its spec's
                            // window or its environment's window is active.
                            var isInMaintenance = monitorIdsInMaintenance.Contains(m.Id) || specInMaintenance || envInMaintenance;
                            return new MonitorTreeItemDto(
                                m.PublicId,
                                m.Name,
                                m.TargetUrl,
                                m.HttpMethod,
                                JsonNamingPolicy.CamelCase.ConvertName(m.CurrentStatus.ToString()),
                                m.IsEnabled,
                                isInMaintenance,
                                m.LastCheckAt);
                        })
                        .ToList();

                    // The group's flag reflects only spec and environment windows; monitor-level
                    // windows show only on the items.
                    return new ApiSpecGroupDto(
                        specGroup.Key.Key,
                        specGroup.Key.Name,
                        AggregateStatus(specGroup.Select(m => m.CurrentStatus)),
                        monitorItems.Count,
                        monitorItems.Count(i => i.CurrentStatus == "up"),
                        monitorItems.Count(i => i.CurrentStatus == "down"),
                        monitorItems.Count(i => i.CurrentStatus == "degraded"),
                        specInMaintenance || envInMaintenance,
                        monitorItems);
                })
                .ToList();

                // Environment counts compare the enum values directly rather than the converted
                // strings.
                var envMonitors = envGroup.ToList();
                return new EnvironmentGroupDto(
                    envPublicId,
                    envName,
                    AggregateStatus(envMonitors.Select(m => m.CurrentStatus)),
                    envMonitors.Count,
                    envMonitors.Count(m => m.CurrentStatus == MonitorStatus.Up),
                    envMonitors.Count(m => m.CurrentStatus == MonitorStatus.Down),
                    envMonitors.Count(m => m.CurrentStatus == MonitorStatus.Degraded),
                    envInMaintenance,
                    specGroups);
            })
            .ToList();

        // The total counts every loaded monitor, including those that fall under "Unknown" or
        // "Unlinked".
        return new MonitorGroupedTreeDto(environmentGroups, monitors.Count);
    }

    /// <summary>
    /// AggregateStatus starts from Up and keeps the status with the greatest enum value seen. An
    /// empty sequence therefore yields "up", and so does a group whose statuses never compare above
    /// Up. The result uses the same camelCase form as each item's status.
    /// </summary>
    private static string AggregateStatus(IEnumerable<MonitorStatus> statuses)
    {
        var worst = MonitorStatus.Up;
        foreach (var s in statuses)
            if (s > worst) worst = s;
        return JsonNamingPolicy.CamelCase.ConvertName(worst.ToString());
    }
}
