/*
 * Works out how well a project's monitors in one environment cover the endpoints of the latest
 * published version of an API specification. The handler resolves the project, environment and
 * spec, then loads the latest version's endpoints and the endpoints returned for the spec with no
 * version id. Monitors are matched to endpoints by route (path plus lowercased method) rather than
 * by endpoint id, so a monitor linked to an endpoint row outside the latest version still counts
 * when its route appears there. From these matches it derives coverage, unmonitored endpoints,
 * orphaned monitors, a drift-watch count and a severity string read from an alert policy rule.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitoringSyncStatus;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitoringSyncStatusQueryHandler(
    MonitoringDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IApiDesignModule apiDesignModule)
    : IQueryHandler<GetMonitoringSyncStatusQuery, MonitoringSyncStatusDto>
{
    public async Task<MonitoringSyncStatusDto> Handle(
        GetMonitoringSyncStatusQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering on ProjectId as well as PublicId means an environment public id from another
        // project is reported as not found rather than used.
        var environment = await projectsDbContext.Environments.AsNoTracking()
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        var specId = await apiDesignModule.GetSpecIdInProjectAsync(request.SpecPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var latestVersions = await apiDesignModule.GetLatestPublishedVersionsAsync(new[] { specId }, cancellationToken);
        var versionInfo = latestVersions.GetValueOrDefault(specId);

        // With no published version there is nothing to cover, so the result reports zero
        // endpoints at 100 percent coverage with "error" severity.
        if (versionInfo == null)
        {
            return new MonitoringSyncStatusDto(
                TotalEndpoints: 0,
                MonitoredEndpoints: 0,
                CoveragePercent: 100,
                MissingEndpoints: [],
                OrphanedMonitors: [],
                DriftWatchActiveCount: 0,
                DriftAlertSharpness: "error");
        }

        var endpoints = await apiDesignModule.GetEndpointsForMonitoringAsync(specId, versionInfo.VersionId, cancellationToken);

        var total = endpoints.Count;

        if (total == 0)
        {
            return new MonitoringSyncStatusDto(
                TotalEndpoints: 0,
                MonitoredEndpoints: 0,
                CoveragePercent: 100,
                MissingEndpoints: [],
                OrphanedMonitors: [],
                DriftWatchActiveCount: 0,
                DriftAlertSharpness: "error");
        }

        // Monitor endpoint ids are resolved through this call's ids, so they are not limited to
        // the latest version's endpoints. ToDictionary throws if any id repeats.
        var allEndpoints = await apiDesignModule.GetEndpointsForMonitoringAsync(specId, null, cancellationToken);

        // Method is lowercased so that, for example, "GET /pets" and "get /pets" form one key.
        var idToKey = allEndpoints.ToDictionary(e => e.Id, e => (e.Path, e.Method.ToLowerInvariant()));

        // Only non-deleted monitors of this project and environment are considered.
        var monitorTargets = await dbContext.Monitors.AsNoTracking()
            .Where(m => m.ProjectId == projectId && m.EnvironmentId == environment.Id && !m.IsDeleted)
            .Select(m => new { m.EndpointId, m.PublicId, m.Name, m.SchemaValidationMode })
            .ToListAsync(cancellationToken);

        // Monitors without an endpoint id, or whose id is absent from idToKey, add no route. The
        // set collapses several monitors on one route into a single key.
        var monitoredKeys = monitorTargets
            .Where(m => m.EndpointId.HasValue && idToKey.ContainsKey(m.EndpointId.Value))
            .Select(m => idToKey[m.EndpointId!.Value])
            .ToHashSet();

        var latestKeys = endpoints
            .Select(ep => (ep.Path, ep.Method.ToLowerInvariant()))
            .ToHashSet();

        var monitored = endpoints.Count(ep => monitoredKeys.Contains((ep.Path, ep.Method.ToLowerInvariant())));
        // Rounded to one decimal: 3 of 8 monitored gives 37.5, and 2 of 3 gives 66.7.
        var syncPercentage = total > 0 ? Math.Round((double)monitored / total * 100, 1) : 100;

        var unmonitored = endpoints
            .Where(ep => !monitoredKeys.Contains((ep.Path, ep.Method.ToLowerInvariant())))
            .Select(ep => new SpecEndpointForMonitoringDto(
                ep.PublicId,
                ep.Path,
                ep.Method,
                ep.OperationId,
                ep.Summary,
                ep.HasPathParameters,
                ep.PathParameters,
                ep.HasResponseSchema))
            .ToList();

        // A monitor is orphaned when its linked id is unknown to the spec or its route is absent
        // from the latest version. Monitors with no endpoint id are never listed.
        var orphaned = monitorTargets
            .Where(m => m.EndpointId.HasValue && (!idToKey.TryGetValue(m.EndpointId.Value, out var k) || !latestKeys.Contains(k)))
            .Select(m => new OrphanedMonitorDto(m.PublicId, m.Name, "Linked endpoint was deleted or removed from specification"))
            .ToList();

        // Only monitors whose schema validation is not Off count toward drift watch, matched
        // by route the same way as coverage.
        var driftWatchKeys = monitorTargets
            .Where(m => m.EndpointId.HasValue
                && m.SchemaValidationMode != SchemaValidationMode.Off
                && idToKey.ContainsKey(m.EndpointId!.Value))
            .Select(m => idToKey[m.EndpointId!.Value])
            .ToHashSet();

        // Counts latest-version endpoints only, so drift-watch routes that no longer exist there
        // are ignored.
        var driftWatchEndpointCount = endpoints.Count(ep =>
            driftWatchKeys.Contains((ep.Path, ep.Method.ToLowerInvariant())));

        // Finds the first SchemaDrift rule of a non-deleted policy named "Contract Drift Watch"
        // that is assigned to this spec at Spec scope. The rule's ConditionJson is searched as raw
        // text, not parsed.
        var hasWorkspaceContractWarning = await dbContext.AlertPolicies.AsNoTracking()
            .Where(p => p.ProjectId == projectId && p.Name == "Contract Drift Watch" && !p.IsDeleted
                && dbContext.AlertPolicyAssignments.Any(a =>
                    a.AlertPolicyId == p.Id
                    && a.Scope == AlertPolicyScope.ApiSpec
                    && a.ApiSpecId == specId
                    && !a.IsDeleted))
            .SelectMany(p => p.Rules)
            .Where(r => r.AlertType == MonitorAlertType.SchemaDrift)
            .Select(r => r.ConditionJson)
            .FirstOrDefaultAsync(cancellationToken);

        // The check is a plain case-sensitive substring match on the condition text. "warning"
        // results only when a rule was found and its text contains that word; otherwise the
        // severity is "error".
        var driftWatchCoverageStatus = hasWorkspaceContractWarning is not null &&
                                       hasWorkspaceContractWarning.Contains("warning")
            ? "warning"
            : "error";

        return new MonitoringSyncStatusDto(total, monitored, syncPercentage, unmonitored, orphaned,
            driftWatchEndpointCount, driftWatchCoverageStatus);
    }
}
