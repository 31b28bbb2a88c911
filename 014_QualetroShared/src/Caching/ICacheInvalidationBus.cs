namespace Qualetro.Shared.Caching;

/// <summary>
/// Publishes cache-invalidation keys on named channels to every subscriber.
/// </summary>
public interface ICacheInvalidationBus
{
    Task PublishAsync(string channel, string key, CancellationToken ct = default);

    /// <summary>Subscribes <paramref name="handler"/> to <paramref name="channel"/>; dispose the result to unsubscribe.</summary>
    Task<IAsyncDisposable> SubscribeAsync(string channel, Func<string, Task> handler, CancellationToken ct = default);
}
