using MediatR;

namespace Qualetro.Shared.Events;

/// <summary>
/// Base type for domain events: MediatR <see cref="INotification"/>s the event
/// publisher delivers to every subscribed handler. <see cref="EventId"/> identifies
/// one occurrence so a handler can deduplicate redeliveries; <see cref="OccurredAt"/> is
/// the UTC time the event was created.
/// </summary>
public abstract record DomainEvent : INotification
{
    /// <summary>
    /// Identifies this event occurrence.
    /// </summary>
    public Guid EventId { get; }

    /// <summary>
    /// The UTC time the event was created.
    /// </summary>
    public DateTime OccurredAt { get; }

    /// <summary>
    /// Each new event gets a fresh id and the current UTC time.
    /// </summary>
    protected DomainEvent()
    {
        EventId = Guid.NewGuid();
        OccurredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This is the record copy constructor. A `with` copy keeps the original EventId and
    /// OccurredAt, so it is not mistaken for a new occurrence.
    /// </summary>
    protected DomainEvent(DomainEvent original)
    {
        EventId = original.EventId;
        OccurredAt = original.OccurredAt;
    }
}
