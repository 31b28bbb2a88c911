/*
 * Queues a background test drift check when an API specification is published with a version.
 * Handle drops every other lifecycle event, then hands the organization, project, actor and spec
 * identifiers to a Hangfire job that runs after the handler returns. A failed enqueue is logged
 * and not rethrown, so the notification's publisher never sees the error.
 */
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Testing.Infrastructure.Jobs;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class SpecPublishedTestDriftHandler : INotificationHandler<ApiDesignLifecycleEvent>
{
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ILogger<SpecPublishedTestDriftHandler> _logger;

    public SpecPublishedTestDriftHandler(
        IBackgroundJobClient backgroundJobClient,
        ILogger<SpecPublishedTestDriftHandler> logger)
    {
        _backgroundJobClient = backgroundJobClient;
        _logger = logger;
    }

    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // The event type is matched as an exact, case-sensitive string, and other types end the
        // handler without queuing anything.
        if (notification.LifecycleEventType != "spec.published")
            return Task.CompletedTask;

        // The drift check compares linked test cases against the published spec
        // version; events without one are ignored.
        if (!notification.VersionPublicId.HasValue)
            return Task.CompletedTask;

        try
        {
            // Hangfire records the job expression with the argument values as they are now;
            // CancellationToken.None is passed, so this notification's token is not carried into
            // the job.
            _backgroundJobClient.Enqueue<SpecPublishedTestDriftJob>(job =>
                job.ExecuteAsync(
                    notification.OrganizationId,
                    notification.ProjectId,
                    notification.ActorUserId,
                    notification.ActorUserName,
                    notification.SpecPublicId,
                    notification.SpecName,
                    CancellationToken.None));

            _logger.LogDebug(
                "Enqueued test drift check for spec.published: {SpecName} v{Version}",
                notification.SpecName, notification.VersionNumber);
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so Handle still returns a completed task
            // when queuing fails.
            _logger.LogError(ex, "Failed to enqueue test drift check for spec {SpecPublicId}", notification.SpecPublicId);
        }

        return Task.CompletedTask;
    }
}
