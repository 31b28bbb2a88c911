/*
 * Holds one entry in an incident's timeline: an event type, a UTC timestamp taken when the entry
 * is created, and an optional user and message.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class IncidentEvent : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    /// <summary>
    /// Create does not set this, so it is 0 on a new instance.
    /// </summary>
    public long IncidentId { get; private set; }
    public IncidentEventType EventType { get; private set; }
    public DateTime Timestamp { get; private set; }
    public long? UserId { get; private set; }
    public string? Message { get; private set; }

    private IncidentEvent() { }

    /// <summary>
    /// Timestamp is DateTime.UtcNow at the moment this runs, not a value the caller supplies. Both
    /// the message and the user id may be null.
    /// </summary>
    public static IncidentEvent Create(
        long organizationId,
        IncidentEventType type,
        string? message = null,
        long? userId = null)
    {
        return new IncidentEvent
        {
            OrganizationId = organizationId,
            EventType = type,
            Timestamp = DateTime.UtcNow,
            UserId = userId,
            Message = message
        };
    }
}
