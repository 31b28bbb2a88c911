/*
 * Works out which alert policy applies to a monitor and caches that answer per monitor in a
 * distributed cache. GetEffectivePolicyAsync serves from the cache and runs the resolver only on a
 * miss. The resolver tries, in order: an assignment on the monitor, an assignment on the API spec
 * reached through the monitor's endpoint, an assignment on its environment, and finally the
 * project's default policy. The first match is flattened into a DTO that records which step
 * produced it. InvalidateCacheAsync drops one monitor's entry so the next lookup resolves again
 * from the database.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.Caching;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public class AlertPolicyResolutionService : IAlertPolicyResolutionService
{
    /// <summary>
    /// The expiration is sliding, so each read pushes it out again; a monitor that is read more
    /// often than every five minutes keeps its cached answer until InvalidateCacheAsync removes it.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    private readonly MonitoringDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IDistributedCache _cache;
    private readonly ILogger<AlertPolicyResolutionService> _logger;
    private readonly ICacheHitRateTracker _cacheHitRateTracker;

    private sealed record EffectivePolicyEnvelope(EffectivePolicyDto? Policy);

    public AlertPolicyResolutionService(
        MonitoringDbContext dbContext,
        IApiDesignModule apiDesignModule,
        IDistributedCache cache,
        ILogger<AlertPolicyResolutionService> logger,
        ICacheHitRateTracker cacheHitRateTracker)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _cache = cache;
        _logger = logger;
        _cacheHitRateTracker = cacheHitRateTracker;
    }

    public async Task<EffectivePolicyDto?> GetEffectivePolicyAsync(long monitorId, CancellationToken ct = default)
    {
        var cacheKey = CacheKey(monitorId);

        // Cache the miss too — otherwise monitors with no policy would fall back to the
        // bare resolver body on every snapshot call and defeat the whole point of the cache.
        // Envelope keeps the "no policy" answer distinguishable from "cache miss" for the
        // generic GetOrSet lookup.
        var envelope = await _cache.GetOrSetAsync(
            cacheKey,
            async inner => new EffectivePolicyEnvelope(await ResolveEffectivePolicyAsync(monitorId, inner)),
            new DistributedCacheEntryOptions { SlidingExpiration = CacheDuration },
            _logger,
            _cacheHitRateTracker,
            ct);

        // Unwrapping returns null both for a monitor that does not exist and for one with no
        // applicable policy.
        return envelope.Policy;
    }

    public Task InvalidateCacheAsync(long monitorId, CancellationToken ct = default)
        => _cache.RemoveAsync(CacheKey(monitorId), _logger, ct);

    /// <summary>
    /// The key carries only the monitor id, and both lookup and invalidation build it here so they
    /// stay in step; monitor 42 maps to "ap:effective:42".
    /// </summary>
    private static string CacheKey(long monitorId) => $"ap:effective:{monitorId}";

    private async Task<EffectivePolicyDto?> ResolveEffectivePolicyAsync(long monitorId, CancellationToken ct)
    {
        // Load the monitor's scope fields
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.Id == monitorId)
            .Select(m => new { m.ProjectId, m.EnvironmentId, m.EndpointId })
            .FirstOrDefaultAsync(ct);

        // A missing monitor resolves to null, and that null is cached the same way as a monitor
        // that has no policy.
        if (monitor == null)
            return null;

        // Step 1: Check for a monitor-scoped assignment
        var monitorPolicy = await FindAssignmentAsync(AlertPolicyScope.Monitor, monitorId: monitorId, ct: ct);
        if (monitorPolicy != null)
            return MapToEffectiveDto(monitorPolicy, "monitor");

        // Step 2: Resolve the monitor's endpoint to an API spec and check for a spec-scoped assignment.
        if (monitor.EndpointId.HasValue)
        {
            long? specId = null;
            // The batch lookup is called with a single endpoint id. If the result has no entry for
            // that endpoint, specId stays null and resolution moves on to the environment step.
            var endpointSpecs = await _apiDesignModule.GetSpecInfoByEndpointIdsAsync(new[] { monitor.EndpointId.Value }, ct);
            if (endpointSpecs.TryGetValue(monitor.EndpointId.Value, out var specInfo))
                specId = specInfo.SpecId;

            if (specId.HasValue)
            {
                var specPolicy = await FindAssignmentAsync(AlertPolicyScope.ApiSpec, apiSpecId: specId.Value, ct: ct);
                if (specPolicy != null)
                    return MapToEffectiveDto(specPolicy, "apiSpec");
            }
        }

        // Step 3: Check for an environment-scoped assignment
        if (monitor.EnvironmentId.HasValue)
        {
            var envPolicy = await FindAssignmentAsync(AlertPolicyScope.Environment, environmentId: monitor.EnvironmentId.Value, ct: ct);
            if (envPolicy != null)
                return MapToEffectiveDto(envPolicy, "environment");
        }

        // Step 4: Fall back to the project's default policy
        var defaultPolicy = await _dbContext.AlertPolicies
            .AsNoTracking()
            .Include(p => p.Rules)
            .Where(p => p.ProjectId == monitor.ProjectId && p.IsDefault && p.IsEnabled && !p.IsDeleted)
            .OrderBy(p => p.Name)
            .FirstOrDefaultAsync(ct);

        // If the project has several enabled default policies, the query above takes the one whose
        // name sorts first.
        if (defaultPolicy != null)
            return MapToEffectiveDto(defaultPolicy, "default");

        // Step 5: No policy exists
        return null;
    }

    /// <summary>
    /// Returns the policy of a non-deleted assignment at the given scope whose policy is enabled
    /// and not deleted. Only the id argument that matches the scope is used in the filter. The
    /// query has no ordering, so when several assignments match, the database chooses which one is
    /// returned.
    /// </summary>
    private async Task<AlertPolicy?> FindAssignmentAsync(
        AlertPolicyScope scope,
        long? monitorId = null,
        long? apiSpecId = null,
        long? environmentId = null,
        CancellationToken ct = default)
    {
        var query = _dbContext.AlertPolicyAssignments
            .AsNoTracking()
            .Include(a => a.Policy)
            .ThenInclude(p => p.Rules)
            .Where(a => a.Scope == scope && !a.IsDeleted)
            .Where(a => a.Policy.IsEnabled && !a.Policy.IsDeleted);

        // Any other scope value leaves the query without an id filter, so it matches any
        // assignment of that scope.
        query = scope switch
        {
            AlertPolicyScope.Monitor => query.Where(a => a.MonitorId == monitorId),
            AlertPolicyScope.ApiSpec => query.Where(a => a.ApiSpecId == apiSpecId),
            AlertPolicyScope.Environment => query.Where(a => a.EnvironmentId == environmentId),
            _ => query
        };

        // The Include and ThenInclude calls load the policy and its rules together, so
        // MapToEffectiveDto can read the rules without another query.
        var assignment = await query.FirstOrDefaultAsync(ct);
        return assignment?.Policy;
    }

    private static EffectivePolicyDto MapToEffectiveDto(AlertPolicy policy, string source)
    {
         // Only enabled rules are exposed, so a policy can resolve with an empty rule list.
         // AlertType is rendered in camelCase, for example LatencyThreshold becomes "latencyThreshold".
         var rules = policy.Rules
            .Where(r => r.IsEnabled)
            .Select(r => new AlertPolicyRuleDto(
                r.PublicId,
                JsonNamingPolicy.CamelCase.ConvertName(r.AlertType.ToString()),
                r.ConditionJson,
                r.CooldownMinutes,
                r.NotificationChannelsJson,
                r.IsEnabled))
            .ToList();

         // The source label ("monitor", "apiSpec", "environment" or "default") tells callers which
         // resolution step matched.
         return new EffectivePolicyDto(
            policy.PublicId,
            policy.Name,
            source,
            rules);
    }
}
