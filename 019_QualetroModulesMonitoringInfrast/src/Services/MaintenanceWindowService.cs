using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.Caching;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <inheritdoc />
public class MaintenanceWindowService : IMaintenanceWindowService
{
    private readonly MonitoringDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IDistributedCache _cache;
    private readonly ILogger<MaintenanceWindowService> _logger;
    private readonly ICacheHitRateTracker _cacheHitRateTracker;

    public MaintenanceWindowService(
        MonitoringDbContext dbContext,
        IApiDesignModule apiDesignModule,
        IDistributedCache cache,
        ILogger<MaintenanceWindowService> logger,
        ICacheHitRateTracker cacheHitRateTracker)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _cache = cache;
        _logger = logger;
        _cacheHitRateTracker = cacheHitRateTracker;
    }

    /// <summary>
    /// Determines whether a monitor is currently in maintenance.
    /// Uses the distributed cache for performance, but recurring windows are evaluated based on cron expressions.
    /// </summary>
    public async Task<bool> IsInMaintenanceAsync(long monitorId, CancellationToken ct = default)
    {
        // The key is per monitor, so each monitor's status is cached separately.
        var cacheKey = $"mw:active:{monitorId}";

        // Cache the check but be careful with recurring windows
        var cached = await _cache.GetOrSetAsync(
            cacheKey,
            async (inner) =>
            {
                var activeWindows = await GetActiveWindowsForMonitorAsync(monitorId, inner);
                // Only a boolean is cached, not the window list, so the stored entry stays small
                // and serializable.
                return new MaintenanceActiveEntry(activeWindows.Count > 0);
            },
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = CacheDuration },
            _logger,
            tracker: _cacheHitRateTracker,
            ct: ct);

        // The factory always returns a new entry, so a cache miss still yields a value to read.
        return cached!.IsActive;
    }

    /// <summary>
    /// Returns all maintenance windows currently active for a monitor: windows scoped to the
    /// monitor itself, to the spec owning its endpoint, or to its environment.
    /// Includes both one-time and active recurring windows.
    /// </summary>
    public async Task<IReadOnlyList<MaintenanceWindow>> GetActiveWindowsForMonitorAsync(long monitorId, CancellationToken ct = default)
    {
        // One timestamp serves both queries, so one-shot and recurring windows are judged at the
        // same instant.
        var nowUtc = DateTime.UtcNow;

        // 1. Resolve the target scope for this monitor by walking Endpoint -> Spec -> Environment.
        var monitor = await _dbContext.Monitors.AsNoTracking()
            .Where(m => m.Id == monitorId)
            .Select(m => new { m.EnvironmentId, m.EndpointId })
            .FirstOrDefaultAsync(ct);

        // An unknown monitor has no windows, so IsInMaintenanceAsync reports false, and that
        // result is cached like any other.
        if (monitor is null)
            return [];

        long? specId = null;
        // Monitors without an endpoint skip the spec lookup. If the endpoint is missing from the
        // returned map, specId stays null and spec-scoped windows are ignored.
        if (monitor.EndpointId is { } endpointId)
        {
            // Resolve the endpoint's owning spec.
            var specInfoByEndpoint = await _apiDesignModule.GetSpecInfoByEndpointIdsAsync([endpointId], ct);
            if (specInfoByEndpoint.TryGetValue(endpointId, out var specInfo))
                specId = specInfo.SpecId;
        }

        // 2. Pull every window that applies via MonitorId, SpecId or EnvironmentId.
        var windows = await ApplyScopeFilter(
                _dbContext.MaintenanceWindows.AsNoTracking()
                    .Where(w => !w.IsDeleted
                        && !w.IsRecurring
                        && w.StartsAt <= nowUtc
                        && w.EndsAt >= nowUtc),
                monitorId,
                monitor.EnvironmentId,
                specId)
            .ToListAsync(ct);

        // Recurring windows are filtered in memory after loading, because IsActive takes a CLR
        // delegate (CronHelper.IsWithinOccurrence) that the database cannot translate. The query
        // only loads rows with both a cron expression and a duration, so the check always has
        // both.
        var recurring = (await ApplyScopeFilter(
                _dbContext.MaintenanceWindows.AsNoTracking()
                    .Where(w => !w.IsDeleted && w.IsRecurring && w.CronExpression != null && w.DurationMinutes != null),
                monitorId,
                monitor.EnvironmentId,
                specId)
            .ToListAsync(ct))
            .Where(w => w.IsActive(nowUtc, CronHelper.IsWithinOccurrence))
            .ToList();

        // The IsRecurring flag splits the two lists apart, so no window can appear twice. One-shot
        // windows come first, then recurring ones.
        var result = new List<MaintenanceWindow>(windows.Count + recurring.Count);
        result.AddRange(windows);
        result.AddRange(recurring);
        return result;
    }

    /// <summary>
    /// Returns every maintenance window that applies to a monitor within a UTC range:
    /// one-shot windows overlapping the range and all recurring windows of the monitor's scope.
    /// </summary>
    public async Task<IReadOnlyList<MaintenanceWindow>> GetWindowsForMonitorInRangeAsync(
        long monitorId,
        DateTime from,
        DateTime to,
        CancellationToken ct = default)
    {
        // Scope is resolved the same way as in GetActiveWindowsForMonitorAsync, so both methods
        // match the same windows.
        var monitor = await _dbContext.Monitors.AsNoTracking()
            .Where(m => m.Id == monitorId)
            .Select(m => new { m.EnvironmentId, m.EndpointId })
            .FirstOrDefaultAsync(ct);

        if (monitor is null)
            return [];

        long? specId = null;
        if (monitor.EndpointId is { } endpointId)
        {
            var specInfoByEndpoint = await _apiDesignModule.GetSpecInfoByEndpointIdsAsync([endpointId], ct);
            if (specInfoByEndpoint.TryGetValue(endpointId, out var specInfo))
                specId = specInfo.SpecId;
        }

        // Recurring windows are returned regardless of range; one-shot windows only when they overlap it.
        return await ApplyScopeFilter(
                _dbContext.MaintenanceWindows.AsNoTracking()
                    .Where(w => !w.IsDeleted
                        && (w.IsRecurring
                            || (w.StartsAt <= to && w.EndsAt >= from))),
                monitorId,
                monitor.EnvironmentId,
                specId)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Builds the scope predicate matching Monitor-, Spec- and Environment-scoped windows.
    /// Shared by the one-shot and recurring queries so they stay in lockstep.
    /// </summary>
    private static IQueryable<MaintenanceWindow> ApplyScopeFilter(
        IQueryable<MaintenanceWindow> query,
        long monitorId,
        long? environmentId,
        long? apiSpecId)
    {
        // A null spec or environment id switches off that branch entirely, so a monitor with no
        // endpoint or no environment matches only windows scoped to that monitor. A window counts
        // only when its Scope agrees with the id it carries.
        return query.Where(w =>
            (w.Scope == Domain.Enums.MaintenanceWindowScope.Monitor && w.MonitorId == monitorId) ||
            (apiSpecId != null && w.Scope == Domain.Enums.MaintenanceWindowScope.ApiSpec && w.ApiSpecId == apiSpecId) ||
            (environmentId != null && w.Scope == Domain.Enums.MaintenanceWindowScope.Environment && w.EnvironmentId == environmentId));
    }

    /// <summary>
    /// Absolute expiration, so a cached status is refreshed at most five minutes after it was stored.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The serialized cache entry persisted to the distributed cache for a monitor's maintenance status.
    /// </summary>
    /// <param name="IsActive">Whether at least one maintenance window is currently active for the monitor.</param>
    private sealed record MaintenanceActiveEntry(bool IsActive);
}
