using System.Collections.Concurrent;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// In-process <see cref="ILiveDraftProjectionCache"/>, keyed by live endpoint id. Entries live
/// until their spec version is invalidated; "not live" entries carry no version and are dropped by
/// every invalidation, so a newly published version is projected again.
/// </summary>
public sealed class LiveDraftProjectionCache : ILiveDraftProjectionCache
{
    private readonly ConcurrentDictionary<long, CachedLiveProjection> _entries = new();

    public CachedLiveProjection? Get(long endpointId) =>
        _entries.TryGetValue(endpointId, out var entry) ? entry : null;

    public void SetLive(long endpointId, long specVersionId, LiveDraftProjection projection) =>
        _entries[endpointId] = new CachedLiveProjection(true, specVersionId, projection);

    public void SetNotLive(long endpointId) =>
        _entries[endpointId] = new CachedLiveProjection(false, null, null);

    public void InvalidateVersion(long specVersionId)
    {
        foreach (var (endpointId, entry) in _entries)
        {
            if (!entry.IsLive || entry.SpecVersionId == specVersionId)
                _entries.TryRemove(new KeyValuePair<long, CachedLiveProjection>(endpointId, entry));
        }
    }
}
