using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace Qualetro.Shared.Caching;

/// <summary>
/// Typed read/write helpers over <see cref="IDistributedCache"/> with graceful degradation.
/// A cache outage must never propagate as an HTTP error; every method here traps
/// cache-side exceptions, logs them, and falls back to the supplied factory (the
/// underlying source of truth).
/// </summary>
public static class DistributedCacheExtensions
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Reads <paramref name="key"/> from the cache; on miss (or any cache failure)
    /// invokes <paramref name="factory"/>, writes the result back, and returns it.
    /// A cached entry that deserializes to null is treated as a miss.
    /// </summary>
    public static async Task<T?> GetOrSetAsync<T>(
        this IDistributedCache cache,
        string key,
        Func<CancellationToken, Task<T?>> factory,
        DistributedCacheEntryOptions options,
        ILogger? logger = null,
        ICacheHitRateTracker? tracker = null,
        CancellationToken ct = default)
        where T : class
    {
        byte[]? cached = null;
        try
        {
            // Cancellation is rethrown rather than logged, so a cancelled request stops here
            // instead of falling through to the factory.
            cached = await cache.GetAsync(key, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[Cache] Read failed for {Key} — rebuilding", key);
        }

        // A zero-length entry counts as a miss, so it gets rebuilt rather than passed to the
        // deserializer.
        if (cached is not null && cached.Length > 0)
        {
            try
            {
                var deserialized = JsonSerializer.Deserialize<T>(cached, SerializerOptions);
                if (deserialized is not null)
                {
                    tracker?.RecordHit();
                    return deserialized;
                }
            }
            catch (JsonException ex)
            {
                logger?.LogWarning(ex, "[Cache] Deserialize failed for {Key} — rebuilding", key);
            }
        }

        // Hit and miss are recorded once per call, so the hit-rate counters stay balanced
        // whichever path is taken.
        tracker?.RecordMiss();

        // Factory exceptions are not caught; a failing source of truth propagates to the caller.
        var value = await factory(ct);

        try
        {
            // A null factory result is still written, but later reads see it as a miss, so the
            // factory runs again each time.
            var serialized = JsonSerializer.SerializeToUtf8Bytes(value, SerializerOptions);
            await cache.SetAsync(key, serialized, options, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[Cache] Write failed for {Key} — value returned uncached", key);
        }

        return value;
    }

    /// <summary>Removes a key, logging and swallowing any cache exception.</summary>
    public static async Task RemoveAsync(
        this IDistributedCache cache,
        string key,
        ILogger? logger,
        CancellationToken ct = default)
    {
        try
        {
            await cache.RemoveAsync(key, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The entry stays until its expiry, so readers may see stale data until then.
            logger?.LogWarning(ex, "[Cache] Remove failed for {Key} — relying on TTL", key);
        }
    }
}
