/*
 * Ties a bus subscription to the host lifetime. StartAsync subscribes OnInvalidate to Channel and
 * keeps the returned handle. StopAsync or DisposeAsync releases that handle. Each message received
 * in between removes its key from this process's memory cache.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Caching;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Subscribes to the shared cache invalidation bus on the header-policy channel and
/// evicts each received key from this replica's <see cref="IMemoryCache"/>.
/// </summary>
public sealed class HeaderPolicyCacheInvalidationSubscriber : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Only messages sent on exactly this channel string reach this replica.
    /// </summary>
    public const string Channel = "qualetro:cache:invalidate:headerpolicy";

    private readonly ICacheInvalidationBus _bus;
    private readonly IMemoryCache _cache;
    private readonly ILogger<HeaderPolicyCacheInvalidationSubscriber> _logger;
    /// <summary>
    /// This is null before StartAsync finishes and after StopAsync, which clears it so a later
    /// DisposeAsync does not dispose it again.
    /// </summary>
    private IAsyncDisposable? _subscription;

    public HeaderPolicyCacheInvalidationSubscriber(
        ICacheInvalidationBus bus,
        IMemoryCache cache,
        ILogger<HeaderPolicyCacheInvalidationSubscriber> logger)
    {
        _bus = bus;
        _cache = cache;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _subscription = await _bus.SubscribeAsync(Channel, OnInvalidate, cancellationToken);
        _logger.LogInformation("[Cache] Subscribed to {Channel}", Channel);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_subscription is not null)
        {
            await _subscription.DisposeAsync();
            _subscription = null;
        }
    }

    /// <summary>
    /// If StopAsync already ran, the subscription is null and this returns an already completed
    /// task.
    /// </summary>
    public ValueTask DisposeAsync() => _subscription?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <summary>
    /// Removing a key that is absent from the cache does nothing, and the work is synchronous, so a
    /// completed task is returned.
    /// </summary>
    private Task OnInvalidate(string key)
    {
        _cache.Remove(key);
        return Task.CompletedTask;
    }
}
