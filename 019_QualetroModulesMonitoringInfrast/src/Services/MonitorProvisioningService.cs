/*
 * Creates monitors for one project environment from a batch of endpoint items. Items whose
 * upper-cased HTTP method and target URL already have a monitor are skipped with a warning, or in
 * schema-update mode get their schema validation mode patched instead. Each item's settings come
 * from the defaults service, item overrides win over context values, and names are made unique
 * across the whole project. New monitors are saved first because the alerts built next read
 * monitor.Id. Each new monitor then gets a downtime alert and a schema drift alert, is registered
 * with the schedule service, and is saved a last time.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Services;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Default provisioning implementation. The dedup-by-(httpMethod, targetUrl)
/// guarantee is enforced here so no caller has to hand-roll uniqueness checks.
/// </summary>
public sealed class MonitorProvisioningService : IMonitorProvisioningService
{
    private readonly MonitoringDbContext _dbContext;
    private readonly IGenerateMonitorDefaultsService _defaultsService;
    private readonly IMonitorScheduleService _scheduleService;

    public MonitorProvisioningService(
        MonitoringDbContext dbContext,
        IGenerateMonitorDefaultsService defaultsService,
        IMonitorScheduleService scheduleService)
    {
        _dbContext = dbContext;
        _defaultsService = defaultsService;
        _scheduleService = scheduleService;
    }

    /// <summary>
    /// Items are handled in list order, so an earlier item in the batch decides the fate of a later
    /// one with the same key or name.
    /// </summary>
    public async Task<MonitorProvisionResult> ProvisionAsync(
        MonitorProvisionContext context,
        IReadOnlyList<MonitorProvisionItem> items,
        CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();

        // An empty batch returns before any query, with zero skipped and no warnings.
        if (items.Count == 0)
            return new MonitorProvisionResult(Array.Empty<Monitor>(), 0, warnings);

        // Load existing monitors once for the dedup (HTTP method + URL). In
        // schema-update mode they are tracked so the patches can be saved.
        var existing = context.UpdateExistingSchemaMode
            ? await _dbContext.Monitors
                .Where(m => m.ProjectId == context.ProjectId
                    && m.EnvironmentId == context.EnvironmentId
                    && !m.IsDeleted)
                .ToListAsync(cancellationToken)
            : await _dbContext.Monitors.AsNoTracking()
                .Where(m => m.ProjectId == context.ProjectId
                    && m.EnvironmentId == context.EnvironmentId
                    && !m.IsDeleted)
                .ToListAsync(cancellationToken);

        // If the database holds several live monitors with the same key, only the first one loaded
        // is kept as the patch target.
        var monitorsByKey = existing
            .GroupBy(m => MonitorKey(m.HttpMethod, m.TargetUrl))
            .ToDictionary(g => g.Key, g => g.First());

        // This set also gains each newly created key, so a second item in the same batch with the
        // same method and URL counts as already monitored. That item is not in monitorsByKey, so
        // even in update mode it is skipped with a warning.
        var monitoredKeys = monitorsByKey.Keys.ToHashSet();

        // Name uniqueness covers every environment of the project, while the key dedup only covers
        // the context's environment.
        var existingNames = await _dbContext.Monitors.AsNoTracking()
            .Where(m => m.ProjectId == context.ProjectId && !m.IsDeleted)
            .Select(m => m.Name)
            .ToHashSetAsync(cancellationToken);

        var createdMonitors = new List<Monitor>();
        var updatedMonitors = new List<Monitor>();
        var skipped = 0;

        foreach (var item in items)
        {
            var endpoint = item.Endpoint;
            // The per-item interval override takes precedence over the context default; the
            // timeout always comes from the context.
            var defaults = _defaultsService.GenerateDefaults(
                endpoint,
                context.BaseUrl,
                item.IntervalSecondsOverride ?? context.DefaultIntervalSeconds,
                context.DefaultTimeoutSeconds,
                item.PathParameterValues,
                context.SpecBasePath);

            // The key uses the generated method and URL rather than the endpoint's own fields, so
            // it is comparable with stored monitors.
            var key = MonitorKey(defaults.HttpMethod, defaults.TargetUrl);

            // HashSet.Add both tests for and records the key: a false return means the key was
            // already present.
            if (!monitoredKeys.Add(key))
            {
                // Patching needs all four conditions. Otherwise the duplicate falls through to the
                // skip warning.
                if (context.UpdateExistingSchemaMode
                    && context.SchemaMode.HasValue
                    && endpoint.HasResponseSchema
                    && monitorsByKey.TryGetValue(key, out var existingMonitor))
                {
                    // The modification stamp is only set when the mode actually changes, but the
                    // monitor is reported as updated either way.
                    if (existingMonitor.SchemaValidationMode != context.SchemaMode.Value)
                    {
                        existingMonitor.SetSchemaValidationMode(context.SchemaMode.Value);
                        existingMonitor.SetModified(context.ActorUserId);
                    }
                    updatedMonitors.Add(existingMonitor);
                    continue;
                }

                // The warning shows the endpoint's raw method and path, not the generated URL.
                warnings.Add(
                    $"Skipped {endpoint.Method.ToUpperInvariant()} {endpoint.Path}: already monitored in this environment.");
                skipped++;
                continue;
            }

            var name = item.NameOverride ?? defaults.Name;
            var expectedStatusCode = item.ExpectedStatusCodeOverride ?? defaults.ExpectedStatusCode;

            // Endpoints without a response schema always get Off. Otherwise the context mode wins;
            // failing that, a default of exactly "warn" gives Warn and any other string gives Off.
            var schemaMode = endpoint.HasResponseSchema
                ? (context.SchemaMode ?? (defaults.SchemaValidationMode == "warn"
                    ? SchemaValidationMode.Warn
                    : SchemaValidationMode.Off))
                : SchemaValidationMode.Off;

            var uniqueName = EnsureUniqueName(name, existingNames);
            // Adding the chosen name lets later items in the batch see it; two items named "Users"
            // become "Users" and "Users (2)".
            existingNames.Add(uniqueName);

            // Default warnings are collected only for items that produce a new monitor.
            warnings.AddRange(defaults.Warnings);

            var monitor = Monitor.Create(
                context.ProjectId,
                context.OrganizationId,
                uniqueName,
                defaults.TargetUrl,
                defaults.HttpMethod,
                intervalSeconds: defaults.IntervalSeconds,
                timeoutSeconds: defaults.TimeoutSeconds,
                isEnabled: true,
                environmentId: context.EnvironmentId,
                endpointId: endpoint.Id,
                specVersionId: context.SpecVersionId,
                expectedStatusCode: expectedStatusCode,
                region: "default",
                schemaValidationMode: schemaMode);

            monitor.SetCreated(context.ActorUserId);
            _dbContext.Monitors.Add(monitor);
            createdMonitors.Add(monitor);
        }

        // When nothing was created, no alerts or schedules are needed. Only patched, tracked
        // monitors may need saving.
        if (createdMonitors.Count == 0)
        {
            // Patch-only runs still persist tracked schema updates.
            if (updatedMonitors.Count > 0)
                await _dbContext.SaveChangesAsync(cancellationToken);

            return new MonitorProvisionResult(Array.Empty<Monitor>(), skipped, warnings)
            {
                Updated = updatedMonitors
            };
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        foreach (var monitor in createdMonitors)
        {
            var failureAlert = MonitorAlert.Create(
                context.OrganizationId,
                monitor.Id,
                MonitorAlertType.Downtime,
                conditionJson: """{"consecutiveFailures":3}""");
            failureAlert.SetCreated(context.ActorUserId);
            _dbContext.MonitorAlerts.Add(failureAlert);

            var contractAlert = MonitorAlert.Create(
                context.OrganizationId,
                monitor.Id,
                MonitorAlertType.SchemaDrift,
                conditionJson: """{"minSeverity":"error"}""");
            contractAlert.SetCreated(context.ActorUserId);
            _dbContext.MonitorAlerts.Add(contractAlert);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The entity overload only sets the job id on these tracked monitors, so the save below is
        // what persists it. Disabled monitors would be skipped, but every monitor created here is
        // enabled.
        foreach (var monitor in createdMonitors)
            await _scheduleService.RegisterMonitorAsync(monitor, cancellationToken);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return new MonitorProvisionResult(createdMonitors, skipped, warnings)
        {
            Updated = updatedMonitors
        };
    }

    private static string MonitorKey(string httpMethod, string targetUrl)
        => $"{httpMethod.ToUpperInvariant()} {targetUrl}";

    /// <summary>
    /// Tries the base name, then "(2)" through "(100)". For example, if "Users" and "Users (2)"
    /// exist, this returns "Users (3)". If all of those are taken, it falls back to a 32-hex-digit
    /// GUID suffix.
    /// </summary>
    private static string EnsureUniqueName(string baseName, HashSet<string> existingNames)
    {
        if (!existingNames.Contains(baseName))
            return baseName;

        for (var i = 2; i <= 100; i++)
        {
            var candidate = $"{baseName} ({i})";
            if (!existingNames.Contains(candidate))
                return candidate;
        }

        return $"{baseName} ({Guid.NewGuid():N})";
    }
}
