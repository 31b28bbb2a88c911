/*
 * Only spec.published events that carry a version public id are acted on. The job receives that
 * id, the organization and the acting user. The debug log is written only after the enqueue
 * succeeds, and enqueue errors are logged rather than rethrown.
 */
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Jobs;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Automatically syncs mock rules when a spec version is published.
/// Enqueues a background job to update the matching mock rules.
/// </summary>
public class SpecPublishedMockRuleHandler(
    IBackgroundJobClient backgroundJobClient,
    ILogger<SpecPublishedMockRuleHandler> logger)
    : INotificationHandler<ApiDesignLifecycleEvent>
{
    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        if (notification.LifecycleEventType != "spec.published") return Task.CompletedTask;
        if (!notification.VersionPublicId.HasValue) return Task.CompletedTask;

        try
        {
            // Hangfire stores the method call and its arguments and runs it on a worker later, so
            // the request's own cancellation token is not carried into the job.
            backgroundJobClient.Enqueue<SpecPublishedMockRuleSyncJob>(
                job => job.ExecuteAsync(
                    notification.VersionPublicId.Value,
                    notification.OrganizationId,
                    notification.ActorUserId,
                    CancellationToken.None));

            logger.LogDebug(
                "Enqueued mock rule sync for published version {VersionPublicId} of spec {SpecName}",
                notification.VersionPublicId, notification.SpecName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Failed to enqueue mock rule sync for version {VersionPublicId}",
                notification.VersionPublicId);
        }

        return Task.CompletedTask;
    }
}
