/*
 * Answers monitoring questions for other modules: how many non-deleted monitors an organization
 * has, which endpoints of a spec's latest published version no monitor covers, and which monitors
 * in an environment use non-safe HTTP methods. Monitor rows are read untracked from the monitoring
 * DbContext. Endpoint and version data comes from the API design module and is joined with those
 * rows in memory.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Contracts;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public sealed class MonitoringModule : IMonitoringModule
{
    private readonly MonitoringDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public MonitoringModule(MonitoringDbContext dbContext, IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<int> GetMonitorCountAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Monitors.AsNoTracking()
            .CountAsync(m => m.OrganizationId == organizationId && !m.IsDeleted, cancellationToken);
    }

    public async Task<IReadOnlyList<UnmonitoredEndpointRowDto>> GetUnmonitoredPublishedEndpointsForSpecAsync(
        long organizationId,
        long projectId,
        long specId,
        CancellationToken cancellationToken = default)
    {
        // The batch lookup is called with a single spec id. A spec with no published version
        // yields an empty result.
        var latestVersion = (await _apiDesignModule.GetLatestPublishedVersionsAsync(new[] { specId }, cancellationToken))
            .GetValueOrDefault(specId);
        if (latestVersion == null) return Array.Empty<UnmonitoredEndpointRowDto>();

        var latestEndpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(
            specId, latestVersion.VersionId, cancellationToken);
        if (latestEndpoints.Count == 0) return Array.Empty<UnmonitoredEndpointRowDto>();

        // Endpoints are fetched with no version filter, so a monitor's endpoint id can be
        // translated to its (path, lowercased method) route key.
        var allEndpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(
            specId, null, cancellationToken);
        var idToKey = allEndpoints.ToDictionary(e => e.Id, e => (e.Path, e.Method.ToLowerInvariant()));

        // Only endpoint-bound, non-deleted monitors of this project and organization count. Ids
        // not found in this spec's endpoints are dropped below by the ContainsKey filter.
        var monitoredEndpointIds = await _dbContext.Monitors.AsNoTracking()
            .Where(m => m.ProjectId == projectId
                     && m.OrganizationId == organizationId
                     && m.EndpointId != null
                     && !m.IsDeleted)
            .Select(m => m.EndpointId!.Value)
            .ToListAsync(cancellationToken);

        var monitoredKeys = monitoredEndpointIds
            .Where(idToKey.ContainsKey)
            .Select(id => idToKey[id])
            .ToHashSet();

        // Coverage is matched by route key, not by id. For example, a monitor on endpoint id 7
        // (GET /users) hides a latest-version endpoint id 12 with path /users and method "get",
        // because both give the same key.
        return latestEndpoints
            .Where(ep => !monitoredKeys.Contains((ep.Path, ep.Method.ToLowerInvariant())))
            .Select(ep => new UnmonitoredEndpointRowDto(ep.PublicId, ep.Path, ep.Method, ep.OperationId))
            .ToList();
    }

    public async Task<IReadOnlyList<string>> GetWriteMethodMonitorNamesForEnvironmentAsync(
        long organizationId,
        long environmentId,
        CancellationToken cancellationToken = default)
    {
        // Only name and method are loaded. The safe-method filter and the name sort run in memory
        // on that list.
        var monitors = await _dbContext.Monitors.AsNoTracking()
            .Where(m => m.OrganizationId == organizationId
                     && m.EnvironmentId == environmentId
                     && !m.IsDeleted)
            .Select(m => new { m.Name, m.HttpMethod })
            .ToListAsync(cancellationToken);

        return monitors
            .Where(m => !SafeHttpMethods.IsSafe(m.HttpMethod))
            .Select(m => m.Name)
            .OrderBy(n => n)
            .ToList();
    }
}
