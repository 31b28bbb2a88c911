/*
 * Reacts to spec.deprecated lifecycle events by marking the live mock rules generated from the
 * deprecated spec version as stale. The version's public id from the event is resolved to its
 * internal id in the ApiDesign context. Matching rules are then loaded tracked from the MockServer
 * context, marked and saved in one call. Exceptions are logged and not rethrown, so they do not
 * reach the publisher of the event.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class SpecDeprecatedMockRuleHandler(
    MockServerDbContext mockServerDbContext,
    ApiDesignDbContext apiDesignDbContext,
    ILogger<SpecDeprecatedMockRuleHandler> logger)
    : INotificationHandler<ApiDesignLifecycleEvent>
{
    public async Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // Every lifecycle event reaches this handler. Other event types, and events without a
        // version id, are ignored.
        if (notification.LifecycleEventType != "spec.deprecated") return;
        if (!notification.VersionPublicId.HasValue) return;

        logger.LogDebug(
            "Handling spec.deprecated for version {VersionPublicId} of spec {SpecName}",
            notification.VersionPublicId, notification.SpecName);

        try
        {
            var deprecatedVersionId = await apiDesignDbContext.SpecVersions.AsNoTracking()
                .Where(v => v.PublicId == notification.VersionPublicId.Value && !v.IsDeleted)
                .Select(v => v.Id)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync over a projected long yields 0 when no undeleted version
            // matches, so 0 is the not-found signal here.
            if (deprecatedVersionId == 0)
            {
                logger.LogWarning(
                    "SpecVersion {VersionPublicId} not found, skipping stale marking",
                    notification.VersionPublicId);
                return;
            }

            // Rules that are already stale or deleted are excluded, so a repeated event for the
            // same version finds nothing to mark.
            var rulesToMark = await mockServerDbContext.MockRules
                .Where(r => r.SourceSpecVersionId == deprecatedVersionId && !r.IsDeleted && !r.IsStale)
                .ToListAsync(cancellationToken);

            foreach (var rule in rulesToMark)
                rule.MarkAsStale();

            // The save is skipped when no rule was marked, which avoids a database round trip.
            if (rulesToMark.Count > 0)
                await mockServerDbContext.SaveChangesAsync(cancellationToken);

            logger.LogDebug(
                "Marked {Count} rules as stale for deprecated version {VersionPublicId}",
                rulesToMark.Count, notification.VersionPublicId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Error handling spec.deprecated event for version {VersionPublicId}",
                notification.VersionPublicId);
        }
    }
}
