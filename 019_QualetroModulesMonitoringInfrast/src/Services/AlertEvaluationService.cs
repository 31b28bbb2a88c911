using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Domain.ValueObjects;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Evaluates a monitor's enabled alerts against its latest check. A breached condition fires the
/// alert (subject to its cooldown); a condition no longer breached resolves a firing or
/// acknowledged alert. Nothing is evaluated while the monitor is in a maintenance window.
/// </summary>
public class AlertEvaluationService : IAlertEvaluationService
{
    // Condition JSON is stored camelCase, e.g. {"consecutiveFailures":3}.
    private static readonly JsonSerializerOptions ConditionJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly MonitoringDbContext _dbContext;
    private readonly IMaintenanceWindowService _maintenanceWindowService;
    private readonly ILogger<AlertEvaluationService> _logger;

    public AlertEvaluationService(
        MonitoringDbContext dbContext,
        IMaintenanceWindowService maintenanceWindowService,
        ILogger<AlertEvaluationService> logger)
    {
        _dbContext = dbContext;
        _maintenanceWindowService = maintenanceWindowService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<MonitorAlert>> EvaluateAlertsAsync(
        Monitor monitor,
        MonitorCheck check,
        CancellationToken ct = default)
    {
        // The alerts are loaded with tracking so that the state changes made by TryFire and
        // Resolve are written by the single SaveChangesAsync below. Only enabled alerts are
        // loaded.
        var alerts = await _dbContext.MonitorAlerts
            .Where(a => a.MonitorId == monitor.Id && a.IsEnabled)
            .ToListAsync(ct);

        // With no enabled alerts, the maintenance lookup is skipped entirely.
        if (alerts.Count == 0)
            return Array.Empty<MonitorAlert>();

        // During maintenance no alert changes state, so a firing alert stays firing until a check
        // is evaluated outside the window.
        if (await _maintenanceWindowService.IsInMaintenanceAsync(monitor.Id, ct))
        {
            _logger.LogDebug("Monitor {MonitorId} is in maintenance, skipping alert evaluation", monitor.Id);
            return Array.Empty<MonitorAlert>();
        }

        var changed = new List<MonitorAlert>();
        foreach (var alert in alerts)
        {
            bool? breached;
            try
            {
                // A JsonException skips only this alert; the remaining alerts are still evaluated
                // and saved.
                breached = await IsBreachedAsync(alert, monitor, check, ct);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Alert {AlertId} has an unreadable condition, skipped", alert.Id);
                continue;
            }

            // null: the check carries nothing this alert can judge (e.g. no schema validation ran).
            if (breached is null)
                continue;

            if (breached.Value)
            {
                // TryFire may decline, for example within the cooldown. An alert is added to the
                // result only when TryFire reports a change.
                if (alert.TryFire())
                    changed.Add(alert);
            }
            else if (alert.State != AlertState.Idle)
            {
                // Only alerts that are not Idle are resolved, so a healthy check never rewrites
                // idle alerts.
                alert.Resolve();
                changed.Add(alert);
            }
        }

        // Nothing is saved when no alert changed state.
        if (changed.Count > 0)
            await _dbContext.SaveChangesAsync(ct);

        return changed;
    }

    private async Task<bool?> IsBreachedAsync(MonitorAlert alert, Monitor monitor, MonitorCheck check, CancellationToken ct)
    {
        switch (alert.AlertType)
        {
            case MonitorAlertType.Downtime:
            {
                // A stored "null" condition falls back to the default DowntimeCondition.
                var cond = JsonSerializer.Deserialize<DowntimeCondition>(alert.ConditionJson, ConditionJsonOptions)
                           ?? new DowntimeCondition();
                // For example, with ConsecutiveFailures 3 and a monitor count of 2, this is false;
                // a successful check is never breached.
                return !check.IsSuccess && monitor.ConsecutiveFailures >= cond.ConsecutiveFailures;
            }
            case MonitorAlertType.LatencyThreshold:
            {
                var cond = JsonSerializer.Deserialize<LatencyCondition>(alert.ConditionJson, ConditionJsonOptions);
                // A window below 1 yields null rather than an empty average, which would throw.
                if (cond is null || cond.WindowChecks < 1)
                    return null;
                var times = await RecentChecks(monitor.Id, cond.WindowChecks)
                    .Select(c => c.ResponseTimeMs)
                    .ToListAsync(ct);
                // The window must be full before the average is judged.
                if (times.Count < cond.WindowChecks)
                    return false;
                // For example, times 100, 200 and 600 average 300, which breaches a threshold of
                // 250. The comparison is strict.
                return times.Average() > cond.ThresholdMs;
            }
            case MonitorAlertType.ErrorRate:
            {
                var cond = JsonSerializer.Deserialize<ErrorRateCondition>(alert.ConditionJson, ConditionJsonOptions);
                if (cond is null || cond.WindowChecks < 1)
                    return null;
                var outcomes = await RecentChecks(monitor.Id, cond.WindowChecks)
                    .Select(c => c.IsSuccess)
                    .ToListAsync(ct);
                // A window that is not full yet counts as not breached, so it resolves a firing
                // alert.
                if (outcomes.Count < cond.WindowChecks)
                    return false;
                // For example, 2 failures in 5 checks gives 40.0, which breaches a
                // ThresholdPercent of 40 (>=).
                var failedPercent = outcomes.Count(ok => !ok) * 100.0 / outcomes.Count;
                return failedPercent >= cond.ThresholdPercent;
            }
            case MonitorAlertType.SchemaDrift:
            {
                var cond = JsonSerializer.Deserialize<SchemaDriftCondition>(alert.ConditionJson, ConditionJsonOptions)
                           ?? new SchemaDriftCondition();
                // Local is searched first, so a result added to this context but not yet saved is
                // still found.
                var result = _dbContext.SchemaValidationResults.Local.FirstOrDefault(r => r.MonitorCheckId == check.Id)
                             ?? await _dbContext.SchemaValidationResults.AsNoTracking()
                                 .FirstOrDefaultAsync(r => r.MonitorCheckId == check.Id, ct);
                if (result is null)
                    return null;
                // The match is case-sensitive. A null or unknown MinSeverity counts errors only.
                return cond.MinSeverity switch
                {
                    "info" => result.ErrorCount + result.WarningCount + result.InfoCount > 0,
                    "warning" => result.ErrorCount + result.WarningCount > 0,
                    _ => result.ErrorCount > 0
                };
            }
            default:
                // Alert types with no rule here are skipped like an unjudgeable check.
                return null;
        }
    }

    /// <summary>
    /// Returns the newest checks by ExecutedAt, at most count of them; fewer when the monitor has
    /// fewer checks.
    /// </summary>
    private IQueryable<MonitorCheck> RecentChecks(long monitorId, int count) =>
        _dbContext.MonitorChecks.AsNoTracking()
            .Where(c => c.MonitorId == monitorId)
            .OrderByDescending(c => c.ExecutedAt)
            .Take(count);
}
