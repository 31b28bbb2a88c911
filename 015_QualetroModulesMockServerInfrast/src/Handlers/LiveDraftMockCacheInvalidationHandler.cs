/*
 * Handles entity-changed integration events by dropping the cached live-draft projections for the
 * affected spec version. The event carries a public id, which the API design module translates
 * into the internal version id that the cache is keyed by.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Services;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Drops cached live-draft projections when a draft endpoint or schema changes.
/// </summary>
public class LiveDraftMockCacheInvalidationHandler : INotificationHandler<EntityChangedIntegrationEvent>
{
    private readonly ILiveDraftProjectionCache _cache;
    private readonly IApiDesignModule _apiDesign;
    private readonly ILogger<LiveDraftMockCacheInvalidationHandler> _logger;

    public LiveDraftMockCacheInvalidationHandler(
        ILiveDraftProjectionCache cache,
        IApiDesignModule apiDesign,
        ILogger<LiveDraftMockCacheInvalidationHandler> logger)
    {
        _cache = cache;
        _apiDesign = apiDesign;
        _logger = logger;
    }

    public async Task Handle(EntityChangedIntegrationEvent notification, CancellationToken cancellationToken)
    {
        // Changes to any other entity type return at once, without calling the API design module.
        if (notification.EntityType is not ("endpoint" or "schema")) return;

        try
        {
            var versionId = await _apiDesign.GetSpecVersionIdByPublicIdAsync(notification.SpecVersionPublicId, cancellationToken);
            // If the public id resolves to no version, nothing is invalidated.
            if (versionId.HasValue) _cache.InvalidateVersion(versionId.Value);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the event is treated as handled and that
            // version's cache entries stay in place.
            _logger.LogWarning(ex, "Failed to invalidate live draft mock cache for spec version {VersionPublicId}", notification.SpecVersionPublicId);
        }
    }
}
