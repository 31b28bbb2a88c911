using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Monitoring.Infrastructure.Jobs;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Queues <see cref="SpecPublishedMonitorSyncJob"/> for each published spec version of a project;
/// enqueue failures are logged and never fail the publish that raised the event.
/// </summary>
public class SpecPublishedMonitorSyncHandler(
    IBackgroundJobClient backgroundJobClient,
    ILogger<SpecPublishedMonitorSyncHandler> logger)
    : INotificationHandler<ApiDesignLifecycleEvent>
{
    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        if (notification.LifecycleEventType != "spec.published") return Task.CompletedTask;
        // The job provisions monitors inside one project; an event without one has nothing to sync.
        if (!notification.ProjectId.HasValue) return Task.CompletedTask;

        try
        {
            backgroundJobClient.Enqueue<SpecPublishedMonitorSyncJob>(job => job.ExecuteAsync(
                notification.OrganizationId,
                notification.ProjectId.Value,
                notification.ActorUserId,
                notification.ActorUserName,
                notification.SpecPublicId,
                notification.SpecName,
                notification.VersionPublicId,
                notification.VersionNumber ?? "",
                CancellationToken.None));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to enqueue monitor sync for spec {SpecPublicId}", notification.SpecPublicId);
        }

        return Task.CompletedTask;
    }
}
