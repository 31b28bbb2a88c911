/*
 * The event's endpoint, spec, version and project ids must all be present, or the event is
 * dropped. Matching rules are read untracked as public id and name only. Each one is passed to the
 * review queue together with the change kind, description, path and method from the event. A
 * failure, even one partway through the loop, is logged, and the rules after it are not queued.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Queues sync review items for mock rules generated from an endpoint
/// whose contract changed in a draft (spec.draft_changed event from ApiDesign).
/// Changes flagged as safe are skipped.
/// </summary>
public class SpecDraftChangedMockRuleHandler(
    MockServerDbContext dbContext,
    IArtifactSyncReviewQueue reviewQueue,
    ILogger<SpecDraftChangedMockRuleHandler> logger)
    : INotificationHandler<ApiDesignLifecycleEvent>
{
    public async Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        if (notification.LifecycleEventType != "spec.draft_changed") return;
        // IsSafeChange is nullable, and only an explicit true skips the event. A null value is
        // therefore treated as unsafe and still queued.
        if (notification.IsSafeChange == true) return;
        // Each property pattern both checks that a value is present and unwraps it into a local,
        // which the query and queue calls below use.
        if (notification.EndpointId is not { } endpointId) return;
        if (notification.SpecId is not { } specId) return;
        if (notification.SpecVersionId is not { } specVersionId) return;
        if (notification.ProjectId is not { } projectId) return;

        try
        {
            // Only the source endpoint and the deletion flag are filtered, so rules already marked
            // stale are queued as well.
            var matching = await dbContext.MockRules
                .AsNoTracking()
                .Where(r => r.SourceEndpointId == endpointId && !r.IsDeleted)
                .Select(r => new { r.PublicId, r.Name })
                .ToListAsync(cancellationToken);

            foreach (var rule in matching)
            {
                // Items are enqueued one at a time in list order, each awaited before the next.
                await reviewQueue.EnqueueAsync(
                    notification.OrganizationId,
                    projectId,
                    specId,
                    specVersionId,
                    ArtifactSurface.MockRule,
                    rule.PublicId,
                    rule.Name,
                    notification.ChangeKind,
                    notification.ChangeDescription,
                    notification.EndpointPath,
                    notification.EndpointMethod,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Failed to queue mock rule review items for endpoint {EndpointId}",
                endpointId);
        }
    }
}
