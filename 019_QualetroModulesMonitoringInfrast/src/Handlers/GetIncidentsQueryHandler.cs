/*
 * Lists an organization's incidents, narrowed by optional monitor, environment, API spec, status
 * and start-time filters, then pages them newest first and adds environment, spec and alert-policy
 * details to each one. Handle builds a single query against the monitoring context. If a monitor,
 * environment or spec filter resolves to nothing, it returns an empty page with a total of zero at
 * once. After paging, it collects distinct environment and endpoint ids from the returned rows
 * only and resolves them in batched lookups through the projects context and the API design
 * module. BuildEffectivePolicyLookupAsync yields one policy name per monitor, and the final
 * projection joins all these dictionaries in memory.
 */
using System.Text.Json;
using Qualetro.Modules.Monitoring.Application.Queries.GetIncidents;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetIncidentsQueryHandler : IQueryHandler<GetIncidentsQuery, IncidentListDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetIncidentsQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<IncidentListDto> Handle(
        GetIncidentsQuery request,
        CancellationToken cancellationToken)
    {
        // The filtered Include loads each incident's events in timestamp order, so the mapped
        // event lists come out chronological. The organization filter is applied first, so every
        // later filter only narrows within that organization.
        var query = _dbContext.Incidents
            .AsNoTracking()
            .Include(i => i.Events.OrderBy(e => e.Timestamp))
            .Include(i => i.Monitor)
            .Where(i => i.OrganizationId == request.OrganizationId);

        if (request.MonitorPublicId.HasValue)
        {
            // Soft-deleted monitors are excluded here, so filtering by a deleted monitor behaves
            // the same as filtering by an unknown one.
            var monitor = await _dbContext.Monitors
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId.Value && !m.IsDeleted, cancellationToken);

            if (monitor is not null)
            {
                query = query.Where(i => i.MonitorId == monitor.Id);
            }
            else
            {
                // An unresolved filter returns an empty page instead of dropping the filter, which
                // would otherwise widen the result to every incident.
                return new IncidentListDto([], 0);
            }
        }

        if (request.EnvironmentPublicId.HasValue)
        {
            var environment = await _projectsDbContext.Environments
                .AsNoTracking()
                .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId.Value, cancellationToken);

            if (environment is not null)
            {
                // Environment filtering goes through the incident's monitor, because incidents are
                // matched only by their monitor's environment id.
                query = query.Where(i => i.Monitor.EnvironmentId == environment.Id);
            }
            else
            {
                return new IncidentListDto([], 0);
            }
        }

        if (request.ApiSpecPublicId.HasValue)
        {
            var specEndpointIds = await _apiDesignModule.GetEndpointIdsBySpecPublicIdAsync(
                request.ApiSpecPublicId.Value, cancellationToken);
            if (specEndpointIds.Count > 0)
            {
                // The internal endpoint ids come from the API design module and are matched
                // against the monitor's optional endpoint. Monitors without an endpoint never
                // match a spec filter.
                query = query.Where(i => i.Monitor.EndpointId.HasValue && specEndpointIds.Contains(i.Monitor.EndpointId.Value));
            }
            else
            {
                return new IncidentListDto([], 0);
            }
        }

        // A status string that does not parse as an IncidentStatus name, in any casing, is
        // ignored, and incidents of every status are returned.
        if (!string.IsNullOrWhiteSpace(request.Status) &&
            Enum.TryParse<IncidentStatus>(request.Status, ignoreCase: true, out var status))
        {
            query = query.Where(i => i.Status == status);
        }

        if (request.From.HasValue)
        {
            // Both bounds are inclusive on StartedAt, so From equal to To returns only incidents
            // that started at exactly that instant.
            query = query.Where(i => i.StartedAt >= request.From.Value);
        }

        if (request.To.HasValue)
        {
            query = query.Where(i => i.StartedAt <= request.To.Value);
        }

        // The count runs before Skip and Take, so it covers every filtered row. For example, with
        // 45 matches, Skip 40 and Take 20 returns 5 incidents with a total of 45.
        var totalCount = await query.CountAsync(cancellationToken);

        var incidents = await query
            .OrderByDescending(i => i.StartedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        if (incidents.Count == 0)
        {
            // A page past the end still reports the real total, which lets callers detect
            // overshooting.
            return new IncidentListDto([], totalCount);
        }

        // Ids are gathered from the current page only, so the lookups below scale with the page
        // size, not the full result.
        var environmentIds = incidents
            .Where(i => i.Monitor.EnvironmentId.HasValue)
            .Select(i => i.Monitor.EnvironmentId!.Value)
            .Distinct()
            .ToList();

        // The database round trip is skipped when no monitor on the page has an environment. The
        // dictionary maps an internal environment id to its public id and name.
        var environmentLookup = environmentIds.Count > 0
            ? await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => environmentIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => (PublicId: e.PublicId, Name: e.Name), cancellationToken)
            : new Dictionary<long, (Guid PublicId, string Name)>();

        var endpointIds = incidents
            .Where(i => i.Monitor.EndpointId.HasValue)
            .Select(i => i.Monitor.EndpointId!.Value)
            .Distinct()
            .ToList();

        var specLookup = endpointIds.Count > 0
            ? await _apiDesignModule.GetSpecInfoByEndpointIdsAsync(endpointIds, cancellationToken)
            : new Dictionary<long, EndpointSpecInfoDto>();

        // The result is keyed by MonitorId, so incidents that share a monitor share one resolved
        // policy name.
        var policyLookup = await BuildEffectivePolicyLookupAsync(incidents, cancellationToken);

        var dtos = incidents
            .Select(i =>
            {
                Guid? environmentPublicId = null;
                string? environmentName = null;
                Guid? apiSpecPublicId = null;
                string? specName = null;
                string? appliedPolicyName = null;

                // When a lookup has no entry, the matching DTO fields stay null instead of failing
                // the request.
                if (i.Monitor.EnvironmentId.HasValue && environmentLookup.TryGetValue(i.Monitor.EnvironmentId.Value, out var env))
                {
                    environmentPublicId = env.PublicId;
                    environmentName = env.Name;
                }

                if (i.Monitor.EndpointId.HasValue && specLookup.TryGetValue(i.Monitor.EndpointId.Value, out var specInfo))
                {
                    apiSpecPublicId = specInfo.SpecPublicId;
                    specName = specInfo.SpecName;
                }

                policyLookup.TryGetValue(i.MonitorId, out appliedPolicyName);

                return new IncidentDto(
                    i.PublicId,
                    i.Monitor.PublicId,
                    i.Monitor.Name,
                    JsonNamingPolicy.CamelCase.ConvertName(i.Status.ToString()),
                    i.StartedAt,
                    i.AcknowledgedAt,
                    i.ResolvedAt,
                    i.Cause,
                    i.ChecksAffected,
                    i.Events.Select(e => new IncidentEventDto(
                        e.PublicId,
                        JsonNamingPolicy.CamelCase.ConvertName(e.EventType.ToString()),
                        e.Timestamp,
                        e.Message
                    )).ToList(),
                    i.CreatedAt,
                    environmentPublicId,
                    environmentName,
                    apiSpecPublicId,
                    specName,
                    appliedPolicyName);
            })
            .ToList();

        return new IncidentListDto(dtos, totalCount);
    }

    /// <summary>
    /// Resolves each monitor's policy by precedence. A monitor-scoped assignment comes first, then
    /// one for the API spec of the monitor's endpoint, then one for its environment, then a default
    /// policy of its project. The first level with a match wins.
    /// </summary>
    private async Task<Dictionary<long, string>> BuildEffectivePolicyLookupAsync(
        List<Domain.Entities.Incident> incidents,
        CancellationToken cancellationToken)
    {
        // Policy is included so its name and flags can be read in memory, and only assignments
        // with an enabled policy are kept. Every later match scans this list instead of querying
        // again.
        var allAssignments = await _dbContext.AlertPolicyAssignments
            .AsNoTracking()
            .Include(a => a.Policy)
            .Where(a => !a.IsDeleted && a.Policy != null && a.Policy.IsEnabled)
            .ToListAsync(cancellationToken);

        var monitorEndpointIds = incidents
            .Where(i => i.Monitor.EndpointId.HasValue)
            .Select(i => i.Monitor.EndpointId!.Value)
            .Distinct()
            .ToList();

        // Assignments reference specs by internal id, whereas the spec lookup in Handle exposes
        // public ids, so this builds a separate map from endpoint id to internal spec id.
        var endpointToSpecInternalId = monitorEndpointIds.Count > 0
            ? (await _apiDesignModule.GetSpecInfoByEndpointIdsAsync(monitorEndpointIds, cancellationToken))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.SpecId)
            : new Dictionary<long, long>();

        var result = new Dictionary<long, string>();
        foreach (var incident in incidents)
        {
            // A monitor already resolved for an earlier incident is skipped, so each monitor is
            // evaluated once.
            if (result.ContainsKey(incident.MonitorId)) continue;

            // FirstOrDefault takes the first match in list order. No ordering is applied to the
            // loaded assignments, so the order from the query decides between several matches at
            // the same level.
            var monitorIdMatch = allAssignments.FirstOrDefault(a =>
                a.Scope == AlertPolicyScope.Monitor && a.MonitorId == incident.MonitorId);
            if (monitorIdMatch != null)
            {
                result[incident.MonitorId] = monitorIdMatch.Policy!.Name;
                continue;
            }

            // The spec level applies only when the monitor has an endpoint that maps to a spec.
            // Otherwise resolution falls through to the environment level.
            if (incident.Monitor.EndpointId.HasValue &&
                endpointToSpecInternalId.TryGetValue(incident.Monitor.EndpointId.Value, out var specInternalId))
            {
                var specMatch = allAssignments.FirstOrDefault(a =>
                    a.Scope == AlertPolicyScope.ApiSpec && a.ApiSpecId == specInternalId);
                if (specMatch != null)
                {
                    result[incident.MonitorId] = specMatch.Policy!.Name;
                    continue;
                }
            }

            if (incident.Monitor.EnvironmentId.HasValue)
            {
                var envMatch = allAssignments.FirstOrDefault(a =>
                    a.Scope == AlertPolicyScope.Environment && a.EnvironmentId == incident.Monitor.EnvironmentId);
                if (envMatch != null)
                {
                    result[incident.MonitorId] = envMatch.Policy!.Name;
                    continue;
                }
            }

            // The fallback takes the first enabled assignment whose policy is a default of the
            // monitor's project, regardless of its scope. A monitor with no match at any level gets
            // no entry, and its DTO carries a null policy name.
            var defaultMatch = allAssignments.FirstOrDefault(a =>
                a.Policy!.IsDefault && a.Policy.ProjectId == incident.Monitor.ProjectId);
            if (defaultMatch != null)
            {
                result[incident.MonitorId] = defaultMatch.Policy!.Name;
            }
        }

        // Monitors without any match are absent from the dictionary, and Handle's TryGetValue
        // leaves their policy name null.
        return result;
    }
}
