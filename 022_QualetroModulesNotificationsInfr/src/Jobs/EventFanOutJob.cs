/*
 * Runs as a Hangfire background job that rebuilds a LifecycleEvent from an assembly-qualified type
 * name and a JSON string, then hands it to EventDispatcherService. A type that does not derive
 * from LifecycleEvent throws before any JSON is read. Thrown failures are retried up to twice by
 * the AutomaticRetry attribute.
 */
using System.Text.Json;
using Hangfire;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Jobs;

[AutomaticRetry(Attempts = 2)]
public sealed class EventFanOutJob
{
    private readonly EventDispatcherService _dispatcher;
    private readonly ILogger<EventFanOutJob> _logger;

    public EventFanOutJob(EventDispatcherService dispatcher, ILogger<EventFanOutJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public async Task ExecuteAsync(string eventTypeName, string eventJson, CancellationToken cancellationToken)
    {
        // With throwOnError set, an unknown type name throws instead of returning null, so the
        // null-forgiving operator holds.
        var eventType = Type.GetType(eventTypeName, throwOnError: true)!;
        if (!typeof(LifecycleEvent).IsAssignableFrom(eventType))
        {
            throw new InvalidOperationException($"Fan-out payload type {eventTypeName} is not a LifecycleEvent.");
        }

        // Deserializing to the concrete runtime type keeps the subclass properties, which would be
        // lost if the declared type were LifecycleEvent.
        var lifecycleEvent = (LifecycleEvent?)JsonSerializer.Deserialize(eventJson, eventType);
        // A JSON literal null lands here. It is logged and the method returns normally, so
        // Hangfire does not retry it.
        if (lifecycleEvent is null)
        {
            _logger.LogError("Fan-out payload deserialized to null for {EventType}", eventTypeName);
            return;
        }

        await _dispatcher.DispatchAsync(lifecycleEvent, cancellationToken);
    }
}
