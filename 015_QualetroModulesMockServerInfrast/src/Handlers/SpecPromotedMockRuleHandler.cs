/*
 * Handles spec.promoted events by enqueuing a Hangfire job that syncs the project's mock rules for
 * the target environment, so the handler returns without doing the sync itself. Events missing an
 * environment or project id are dropped, and an enqueue failure is only logged.
 */
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Jobs;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Syncs mock rules of the project with a spec that was promoted into
/// an environment. Enqueues a background job so the work runs out of band.
/// </summary>
public class SpecPromotedMockRuleHandler(
    IBackgroundJobClient backgroundJobClient,
    ILogger<SpecPromotedMockRuleHandler> logger)
    : INotificationHandler<ApiDesignLifecycleEvent>
{
    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        if (notification.LifecycleEventType != "spec.promoted") return Task.CompletedTask;
        if (notification.EnvironmentPublicId is not { } environmentPublicId) return Task.CompletedTask;
        if (notification.ProjectId is not { } projectId) return Task.CompletedTask;

        try
        {
            // Hangfire records this expression and runs it later on a worker, so only the argument
            // values travel with the job, not this request's token.
            backgroundJobClient.Enqueue<SpecPromotedMockRuleSyncJob>(
                job => job.ExecuteAsync(
                    projectId,
                    environmentPublicId,
                    notification.OrganizationId,
                    notification.ActorUserId,
                    CancellationToken.None));
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Failed to enqueue mock rule sync for promotion into environment {EnvironmentId}",
                environmentPublicId);
        }

        // Enqueue is synchronous, so a completed task is returned on every path.
        return Task.CompletedTask;
    }
}
