/*
 * Turns ApiDesign endpoint deletions into monitoring warnings. It looks up the deleted endpoint's
 * internal id through the ApiDesign module, reads the non-deleted monitors bound to that id, and
 * publishes one orphaned-endpoint lifecycle event per monitor through MediatR. Monitors are only
 * read, never changed. Any failure is logged and not rethrown, so whoever published the ApiDesign
 * event never sees an error from this handler.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Monitoring.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Handles endpoint.deleted events from ApiDesign.
/// When an API contract endpoint is deleted, an orphaned-endpoint warning is published for each
/// monitor linked to that endpoint, but the monitors are NOT deleted (history is preserved).
/// </summary>
public class EndpointDeletedMonitorWarningHandler : INotificationHandler<ApiDesignLifecycleEvent>
{
    /// <summary>
    /// Used only for a no-tracking read, so handling an event never saves changes to monitors.
    /// </summary>
    private readonly MonitoringDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IPublisher _publisher;
    private readonly ILogger<EndpointDeletedMonitorWarningHandler> _logger;

    public EndpointDeletedMonitorWarningHandler(
        MonitoringDbContext dbContext,
        IApiDesignModule apiDesignModule,
        IPublisher publisher,
        ILogger<EndpointDeletedMonitorWarningHandler> logger)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _publisher = publisher;
        _logger = logger;
    }

    /// <summary>
    /// The guard needs RelatedEntityId because it is the public id used for the lookup, and
    /// ProjectId because every published warning takes ProjectId.Value.
    /// </summary>
    public async Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // Only handle endpoint.deleted events
        if (notification.LifecycleEventType != "endpoint.deleted" ||
            !notification.RelatedEntityId.HasValue ||
            !notification.ProjectId.HasValue)
        {
            return;
        }

        _logger.LogDebug(
            "Checking monitors linked to deleted endpoint: {Method} {Path}",
            notification.EndpointMethod, notification.EndpointPath);

        // The catch takes every exception, including an OperationCanceledException raised by the
        // token, logs it as an error and returns normally.
        try
        {
            // Resolve the endpoint's public ID back to the internal Long ID
            var endpointId = await _apiDesignModule.GetEndpointIdByPublicIdAsync(
                notification.RelatedEntityId.Value, cancellationToken);

            // With no internal id there is nothing to match against Monitors.EndpointId, so the
            // handler ends without publishing.
            if (!endpointId.HasValue)
            {
                _logger.LogDebug(
                    "Endpoint {EndpointPublicId} not found, skipping", notification.RelatedEntityId.Value);
                return;
            }

            // Find all non-deleted monitors linked to this endpoint
            var linkedMonitors = await _dbContext.Monitors
                .AsNoTracking()
                .Where(m => m.EndpointId == endpointId.Value && !m.IsDeleted)
                .Select(m => new { m.PublicId, m.Name })
                .ToListAsync(cancellationToken);

            if (linkedMonitors.Count == 0)
            {
                _logger.LogDebug(
                    "No monitors linked to deleted endpoint {EndpointId}", endpointId.Value);
                return;
            }

            // Publish per-monitor orphaned events
            foreach (var monitor in linkedMonitors)
            {
                // Each publish is awaited in turn, so an exception from one event's handlers ends
                // the loop. For example, with three monitors and a failing second publish, only
                // the first warning goes out and the catch logs the error.
                await _publisher.Publish(
                    MonitoringLifecycleEvent.EndpointOrphaned(
                        notification.OrganizationId,
                        notification.ProjectId.Value,
                        notification.ActorUserId,
                        notification.ActorUserName,
                        monitor.PublicId,
                        monitor.Name),
                    cancellationToken);
            }

            // Reached only when every publish has completed, so the count equals the number of
            // warnings sent.
            _logger.LogInformation(
                "Published orphaned-endpoint warnings for {Count} monitor(s) linked to {Method} {Path}",
                linkedMonitors.Count,
                notification.EndpointMethod, notification.EndpointPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error checking monitors for deleted endpoint: {Method} {Path}",
                notification.EndpointMethod, notification.EndpointPath);
        }
    }
}
