using MediatR;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Caching;

namespace Qualetro.Shared.Behaviors;

/// <summary>
/// Evicts output-cache entries after a MediatR request has been handled.
/// <para>
/// The tags to evict are decided ONCE per generic instantiation from the request TYPE via
/// <see cref="OutputCacheEvictionMap"/>. When the request type maps to no tags, or no output-cache store
/// is registered, the behavior simply passes the request on. A failed eviction is logged and does not
/// fail the request; cached reads then stay stale until the policy TTL expires.
/// </para>
/// </summary>
public class OutputCacheEvictionBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ILogger<OutputCacheEvictionBehavior<TRequest, TResponse>> _logger;
    private readonly IOutputCacheStore? _cacheStore;

    public OutputCacheEvictionBehavior(
        ILogger<OutputCacheEvictionBehavior<TRequest, TResponse>> logger,
        IOutputCacheStore? cacheStore = null)
    {
        _logger = logger;
        _cacheStore = cacheStore;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // Skips the store entirely when nothing would be evicted; a missing store is tolerated
        // because the constructor accepts null.
        if (Tags.Count == 0 || _cacheStore is null)
        {
            return await next();
        }

        // Eviction runs only after the handler returns, so a handler that throws leaves every tag
        // in place.
        var response = await next();

        // Each tag is evicted on its own, so one failing tag does not stop the remaining tags from
        // being evicted.
        foreach (var tag in Tags)
        {
            try
            {
                await _cacheStore.EvictByTagAsync(tag, cancellationToken);
            }
            catch (Exception ex)
            {
                // Exceptions from the store, including cancellation, are swallowed here so the
                // already-completed change is still returned to the caller.
                _logger.LogError(ex,
                    "Failed to evict output cache tag {Tag} after {RequestType}; cached reads stay stale until the policy TTL expires",
                    tag, typeof(TRequest).Name);
            }
        }

        return response;
    }

    /// <summary>
    /// Static per closed generic type, so the map is consulted once per TRequest/TResponse pair and
    /// shared by all instances.
    /// </summary>
    private static readonly IReadOnlyList<string> Tags = OutputCacheEvictionMap.TagsFor(typeof(TRequest));
}
