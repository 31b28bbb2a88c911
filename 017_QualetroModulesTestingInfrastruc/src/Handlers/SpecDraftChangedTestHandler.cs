/*
 * Reacts to API design lifecycle events by placing one review entry per affected test case on an
 * artifact sync review queue. Events are ignored unless they are draft changes not flagged as safe
 * and carry endpoint, spec, spec version and project ids. Matching test cases are read untracked,
 * projected to public id and name, then enqueued one at a time with the event's change details.
 * Failures during lookup or enqueueing are logged and swallowed rather than passed back to the
 * publisher.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="ApiDesignLifecycleEvent"/> for the Testing module.
/// When a spec.draft_changed event targets a linked endpoint,
/// queues a review item for each matching test case.
/// </summary>
public class SpecDraftChangedTestHandler : INotificationHandler<ApiDesignLifecycleEvent>
{
    private readonly TestingDbContext _dbContext;
    private readonly IArtifactSyncReviewQueue _reviewQueue;
    private readonly ILogger<SpecDraftChangedTestHandler> _logger;

    public SpecDraftChangedTestHandler(
        TestingDbContext dbContext,
        IArtifactSyncReviewQueue reviewQueue,
        ILogger<SpecDraftChangedTestHandler> logger)
    {
        _dbContext = dbContext;
        _reviewQueue = reviewQueue;
        _logger = logger;
    }

    public async Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // IsSafeChange is compared to true, so a null value counts as unsafe and the event is
        // still processed; these null checks also justify the .Value reads below.
        if (notification.LifecycleEventType != "spec.draft_changed" ||
            notification.IsSafeChange == true ||
            notification.EndpointId is null ||
            notification.SpecId is null ||
            notification.SpecVersionId is null ||
            notification.ProjectId is null)
        {
            return;
        }

        var endpointId = notification.EndpointId.Value;

        try
        {
            var linkedTests = await _dbContext.TestCases
                .AsNoTracking()
                .Where(tc => tc.LinkedEndpointId == endpointId && !tc.IsDeleted)
                .Select(tc => new { tc.PublicId, tc.Name })
                .ToListAsync(cancellationToken);

            // Items are enqueued in sequence; if one call fails, earlier items stay queued and the
            // remaining test cases are skipped for this event.
            foreach (var tc in linkedTests)
            {
                await _reviewQueue.EnqueueAsync(
                    notification.OrganizationId,
                    notification.ProjectId.Value,
                    notification.SpecId.Value,
                    notification.SpecVersionId.Value,
                    ArtifactSurface.TestCase,
                    tc.PublicId,
                    tc.Name,
                    notification.ChangeKind,
                    notification.ChangeDescription,
                    notification.EndpointPath,
                    notification.EndpointMethod,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to queue test case review items for endpoint {EndpointId}", endpointId);
        }
    }
}
