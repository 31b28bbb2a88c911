/*
 * Queues a snapshot auto-sync background job whenever an API spec is published or promoted. The
 * handler filters only by event type and passes the actor, spec id and spec name to the Hangfire
 * job, which does the syncing later.
 */
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SpecPublishedAutoSyncHandler : INotificationHandler<ApiDesignLifecycleEvent>
{
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ILogger<SpecPublishedAutoSyncHandler> _logger;

    public SpecPublishedAutoSyncHandler(
        IBackgroundJobClient backgroundJobClient,
        ILogger<SpecPublishedAutoSyncHandler> logger)
    {
        _backgroundJobClient = backgroundJobClient;
        _logger = logger;
    }

    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // The spec.promoted events that SpecDocsReleaseHandler filters are accepted here with no
        // further conditions on flags or project.
        if (notification.LifecycleEventType != "spec.published" &&
            notification.LifecycleEventType != "spec.promoted")
        {
            return Task.CompletedTask;
        }

        try
        {
            // CancellationToken.None is used because the queued job outlives this call and its
            // token.
            _backgroundJobClient.Enqueue<SpecPublishedAutoSyncJob>(job => job.ExecuteAsync(
                notification.ActorUserId,
                notification.ActorUserName,
                notification.SpecPublicId,
                notification.SpecName,
                CancellationToken.None));
            _logger.LogDebug(
                "Enqueued snapshot auto-sync for spec.published: {SpecName} v{Version}",
                notification.SpecName,
                notification.VersionNumber);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown, so a failed enqueue does not fail the event
            // publication.
            _logger.LogError(ex, "Failed to enqueue snapshot auto-sync for spec {SpecPublicId}", notification.SpecPublicId);
        }

        return Task.CompletedTask;
    }
}
