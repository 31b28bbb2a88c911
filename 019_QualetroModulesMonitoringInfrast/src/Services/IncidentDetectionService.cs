/*
 * Reacts to each monitor check result by opening, extending or auto-resolving an incident through
 * the EF Core context, then publishes a MediatR lifecycle event when an incident is opened or
 * resolved. A failed check is ignored during maintenance. Otherwise it adds to an unresolved
 * incident if one exists, or opens a new one once the monitor's consecutive-failure count reaches
 * its threshold. A passing check resolves any unresolved incident. Changes are saved before
 * publishing, and publish failures are logged as warnings instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using MediatR;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Detects and manages incidents based on monitor check results.
/// </summary>
public class IncidentDetectionService : IIncidentDetectionService
{
    private readonly MonitoringDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly IMaintenanceWindowService _maintenanceWindowService;
    private readonly IMonitorAlertContextResolver _contextResolver;
    private readonly ILogger<IncidentDetectionService> _logger;

    public IncidentDetectionService(
        MonitoringDbContext dbContext,
        IPublisher publisher,
        IMaintenanceWindowService maintenanceWindowService,
        IMonitorAlertContextResolver contextResolver,
        ILogger<IncidentDetectionService> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _maintenanceWindowService = maintenanceWindowService;
        _contextResolver = contextResolver;
        _logger = logger;
    }

    /// <summary>
    /// Only check.IsSuccess decides the branch; monitor.ConsecutiveFailures is read as given and
    /// not changed here, so its value at call time decides whether a failure opens an incident.
    /// </summary>
    public async Task ProcessCheckResultAsync(Monitor monitor, MonitorCheck check, CancellationToken ct = default)
    {
        if (!check.IsSuccess)
        {
            await HandleFailedCheckAsync(monitor, check, ct);
        }
        else
        {
            await HandleSuccessfulCheckAsync(monitor, ct);
        }
    }

    private async Task HandleFailedCheckAsync(Monitor monitor, MonitorCheck check, CancellationToken ct)
    {
        // Skip incident creation if monitor is in maintenance window
        var isInMaintenance = await _maintenanceWindowService.IsInMaintenanceAsync(monitor.Id, ct);
        // Returning here means failures during maintenance neither open an incident nor add to an
        // already unresolved one.
        if (isInMaintenance)
        {
            _logger.LogDebug(
                "Monitor {MonitorId} is in maintenance, skipping incident detection", monitor.Id);
            return;
        }

        // Check for existing open incident
        var openIncident = await _dbContext.Incidents
            .FirstOrDefaultAsync(i => i.MonitorId == monitor.Id && i.Status != IncidentStatus.Resolved, ct);

        // The query takes the first incident whose status is anything but Resolved; while one
        // exists, each further failure only increments its affected-check count and saves,
        // publishing no event.
        if (openIncident != null)
        {
            openIncident.IncrementAffectedChecks();
            await _dbContext.SaveChangesAsync(ct);
            return;
        }

        // Open incident only when consecutive failures reach the monitor's threshold
        if (monitor.ConsecutiveFailures >= monitor.IncidentThreshold)
        {
            // Example: with threshold 3, a ConsecutiveFailures of 2 opens nothing, while 3 or more
            // opens an incident. A null error message becomes "Check failed" in both the incident
            // and the event cause.
            var errorMessage = check.ErrorMessage ?? "Check failed";
            var incident = Incident.Open(
                monitor.OrganizationId,
                monitor.Id,
                errorMessage);
            incident.SetCreated();
            _dbContext.Incidents.Add(incident);

            // Saving before the try block keeps the incident stored even if context resolution or
            // publishing fails below.
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Incident opened for monitor {MonitorId} after {Failures} consecutive failures",
                monitor.Id, monitor.ConsecutiveFailures);

            // The try covers both resolving the project and environment names and publishing, so a
            // failure in either is logged and the method still completes normally.
            try
            {
                var alertContext = await _contextResolver.ResolveAsync(monitor, ct);
                // Actor id 0 with the name "System" is passed because no user triggered the event.
                var lifecycleEvent = MonitoringLifecycleEvent.IncidentOpened(
                    organizationId: monitor.OrganizationId,
                    projectId: monitor.ProjectId,
                    actorUserId: 0,
                    actorUserName: "System",
                    monitorPublicId: monitor.PublicId,
                    monitorName: monitor.Name,
                    cause: errorMessage,
                    statusCode: check.StatusCode,
                    targetUrl: monitor.TargetUrl,
                    httpMethod: monitor.HttpMethod,
                    consecutiveFailures: monitor.ConsecutiveFailures,
                    projectName: alertContext.ProjectName,
                    environmentName: alertContext.EnvironmentName);

                await _publisher.Publish(lifecycleEvent, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish incident opened event for monitor {MonitorId}", monitor.Id);
            }
        }
    }

    /// <summary>
    /// A successful check with no unresolved incident does nothing. Unlike the failure path, this
    /// query loads the incident's Events along with it before Resolve is called.
    /// </summary>
    private async Task HandleSuccessfulCheckAsync(Monitor monitor, CancellationToken ct)
    {
        // Auto-resolve open incident
        var openIncident = await _dbContext.Incidents
            .Include(i => i.Events)
            .FirstOrDefaultAsync(i => i.MonitorId == monitor.Id && i.Status != IncidentStatus.Resolved, ct);

        if (openIncident != null)
        {
            // A null userId records the resolution without a user, and the note marks it as
            // automatic.
            openIncident.Resolve(userId: null, note: "Auto-resolved: check passed");
            await _dbContext.SaveChangesAsync(ct);

            // Downtime runs from StartedAt to ResolvedAt, clamped at zero and truncated by the
            // long cast, so 90.7 seconds becomes 90. If Resolve leaves ResolvedAt unset, the
            // duration is null.
            var downtimeSeconds = openIncident.ResolvedAt.HasValue
                ? (long?)Math.Max(0, (openIncident.ResolvedAt.Value - openIncident.StartedAt).TotalSeconds)
                : null;

            _logger.LogInformation(
                "Incident {IncidentId} auto-resolved for monitor {MonitorId}",
                openIncident.Id, monitor.Id);

            // As on the open path, the resolution is already saved, so a failure here only logs a
            // warning.
            try
            {
                var alertContext = await _contextResolver.ResolveAsync(monitor, ct);
                var lifecycleEvent = MonitoringLifecycleEvent.IncidentResolved(
                    organizationId: monitor.OrganizationId,
                    projectId: monitor.ProjectId,
                    actorUserId: 0,
                    actorUserName: "System",
                    monitorPublicId: monitor.PublicId,
                    monitorName: monitor.Name,
                    durationSeconds: downtimeSeconds,
                    targetUrl: monitor.TargetUrl,
                    httpMethod: monitor.HttpMethod,
                    projectName: alertContext.ProjectName,
                    environmentName: alertContext.EnvironmentName);

                await _publisher.Publish(lifecycleEvent, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish incident resolved event for monitor {MonitorId}", monitor.Id);
            }
        }
    }
}
