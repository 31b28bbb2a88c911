/*
 * Routes invalidation keys from publishers to handlers registered per channel, all within one
 * process. SubscribeAsync appends to the channel's list and returns a disposer that removes that
 * entry; PublishAsync copies the list, then awaits each handler in turn. Each list object is also
 * the lock for its channel.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Qualetro.Shared.Caching;

/// <summary>
/// In-process implementation of <see cref="ICacheInvalidationBus"/>. Dispatches published
/// messages directly to subscribed handlers on the caller's thread/task — no broker
/// round-trip, no network hop. Handler exceptions are logged and swallowed so a faulty
/// handler cannot break publish callers.
/// </summary>
public sealed class InProcessCacheInvalidationBus : ICacheInvalidationBus
{
    /// <summary>
    /// Lists are never removed, so a channel whose subscribers all leave keeps an empty list.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Subscription>> _subscriptions = new();
    private readonly ILogger<InProcessCacheInvalidationBus>? _logger;

    public InProcessCacheInvalidationBus(ILogger<InProcessCacheInvalidationBus>? logger = null)
    {
        _logger = logger;
    }

    public async Task PublishAsync(string channel, string key, CancellationToken ct = default)
    {
        if (!_subscriptions.TryGetValue(channel, out var subscribers)) return;

        // Copying under the lock lets handlers subscribe or unsubscribe during dispatch without
        // altering this run, and no lock is held across awaits.
        Subscription[] snapshot;
        lock (subscribers)
        {
            snapshot = subscribers.ToArray();
        }

        foreach (var sub in snapshot)
        {
            try
            {
                await sub.Handler(key);
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the remaining handlers; other failures are logged and the
                // loop continues.
                throw;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "[Cache] InProcess invalidation handler failed for channel {Channel} key {Key}",
                    channel, key);
            }
        }
    }

    public Task<IAsyncDisposable> SubscribeAsync(
        string channel,
        Func<string, Task> handler,
        CancellationToken ct = default)
    {
        // A fresh wrapper per call means one delegate subscribed twice runs twice, and each
        // disposer removes only its own entry.
        var sub = new Subscription(handler);
        var list = _subscriptions.GetOrAdd(channel, _ => []);
        lock (list)
        {
            list.Add(sub);
        }

        return Task.FromResult<IAsyncDisposable>(new Unsubscriber(() =>
        {
            lock (list)
            {
                list.Remove(sub);
            }
        }));
    }

    private sealed class Subscription
    {
        public Func<string, Task> Handler { get; }
        public Subscription(Func<string, Task> handler) => Handler = handler;
    }

    private sealed class Unsubscriber : IAsyncDisposable
    {
        private readonly Action _onDispose;
        private int _disposed;

        public Unsubscriber(Action onDispose) => _onDispose = onDispose;

        public ValueTask DisposeAsync()
        {
            // Repeated disposal becomes a no-op, so removal runs at most once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _onDispose();
            }
            return ValueTask.CompletedTask;
        }
    }
}
