using MediatR;

namespace Qualetro.Shared.Events;

/// <summary>
/// Base class for all cross-service events. Uses MediatR notifications so they can be
/// observed locally, and serialized as JSON into Service Bus messages.
/// </summary>
public abstract record IntegrationEvent : INotification
{
    /// <summary>
    /// New events get a fresh identity and a UTC timestamp at construction.
    /// </summary>
    protected IntegrationEvent()
    {
        EventId = Guid.NewGuid();
        OccurredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Copy path keeps EventId and OccurredAt, so a "with" copy stays the same logical event for
    /// deduplication.
    /// </summary>
    protected IntegrationEvent(IntegrationEvent original)
    {
        EventId = original.EventId;
        OccurredAt = original.OccurredAt;
    }

    /// <summary>
    /// Init-only, so the constructors set these and a deserializer can restore the original
    /// values.
    /// </summary>
    public Guid EventId { get; init; }
    public DateTime OccurredAt { get; init; }

    /// <summary>
    /// Derived from the runtime type name, so renaming a subclass changes this value for every
    /// consumer.
    /// </summary>
    public string EventType => GetType().Name;
}
