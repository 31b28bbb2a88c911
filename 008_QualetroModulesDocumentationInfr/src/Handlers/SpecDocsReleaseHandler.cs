/*
 * Reacts to API design lifecycle events by queueing a background documentation release for a
 * promoted docs-source spec. Only the organization, project, spec and actor ids are passed to the
 * Hangfire job, which does the work later, outside the event's request.
 */
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public sealed class SpecDocsReleaseHandler : INotificationHandler<ApiDesignLifecycleEvent>
{
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ILogger<SpecDocsReleaseHandler> _logger;

    public SpecDocsReleaseHandler(
        IBackgroundJobClient backgroundJobClient,
        ILogger<SpecDocsReleaseHandler> logger)
    {
        _backgroundJobClient = backgroundJobClient;
        _logger = logger;
    }

    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // The nullable flags are compared with true. A null IsDocsSource or FrozeVersion therefore
        // skips the event, while a null IsRollback lets it through. The ProjectId null check
        // guards the .Value used below.
        if (notification.LifecycleEventType != "spec.promoted" ||
            notification.IsDocsSource != true ||
            notification.FrozeVersion != true ||
            notification.IsRollback == true ||
            notification.ProjectId is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            // CancellationToken.None is passed because the job runs later, when the event's token
            // no longer applies.
            _backgroundJobClient.Enqueue<SpecDocsReleaseJob>(job => job.ExecuteAsync(
                notification.OrganizationId,
                notification.ProjectId.Value,
                notification.SpecPublicId,
                notification.ActorUserId,
                CancellationToken.None));
            _logger.LogDebug(
                "Enqueued documentation release for docs-source promotion of {SpecName} v{Version}",
                notification.SpecName,
                notification.VersionNumber);
        }
        catch (Exception ex)
        {
            // A failed enqueue is logged and swallowed, so the event publisher does not fail
            // because of this handler.
            _logger.LogError(ex, "Failed to enqueue documentation release for spec {SpecPublicId}", notification.SpecPublicId);
        }

        return Task.CompletedTask;
    }
}
