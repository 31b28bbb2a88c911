/*
 * Tracks one outage of a monitor as it moves from Open to Acknowledged to Resolved. Each
 * transition appends an IncidentEvent to Events, building a timeline. Open is the only factory.
 * Acknowledge is allowed only from Open, and Resolve from any state except Resolved.
 * ChecksAffected counts the checks involved, starting at 1 when the incident opens.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class Incident : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long MonitorId { get; private set; }
    public IncidentStatus Status { get; private set; }
    public DateTime StartedAt { get; private set; }
    public DateTime? AcknowledgedAt { get; private set; }
    public long? AcknowledgedBy { get; private set; }
    public DateTime? ResolvedAt { get; private set; }
    public string Cause { get; private set; } = default!;
    /// <summary>
    /// Starts at 1 in Open and grows only through IncrementAffectedChecks.
    /// </summary>
    public int ChecksAffected { get; private set; }

    public Monitor Monitor { get; private set; } = default!;
    public ICollection<IncidentEvent> Events { get; private set; } = new List<IncidentEvent>();

    private Incident() { }

    /// <summary>
    /// The Events collection initializer adds to the list the property initializer already created,
    /// so a new incident holds exactly one Opened event. The cause is not validated; if it is null,
    /// the message becomes just "Incident detected: ".
    /// </summary>
    public static Incident Open(long organizationId, long monitorId, string cause)
    {
        return new Incident
        {
            OrganizationId = organizationId,
            MonitorId = monitorId,
            Status = IncidentStatus.Open,
            StartedAt = DateTime.UtcNow,
            Cause = cause,
            ChecksAffected = 1,
            Events =
            {
                IncidentEvent.Create(organizationId, IncidentEventType.Opened, "Incident detected: " + cause)
            }
        };
    }

    /// <summary>
    /// Does not look at Status, so it also counts on acknowledged or resolved incidents.
    /// </summary>
    public void IncrementAffectedChecks()
    {
        ChecksAffected++;
    }

    public void Acknowledge(long userId, string? note = null)
    {
        // A second acknowledgement, or an acknowledgement after resolution, throws
        // ConflictException with the code INCIDENT_NOT_OPEN.
        if (Status != IncidentStatus.Open)
            throw new ConflictException("Can only acknowledge open incidents.", "INCIDENT_NOT_OPEN");

        Status = IncidentStatus.Acknowledged;
        AcknowledgedAt = DateTime.UtcNow;
        AcknowledgedBy = userId;

        // The note may be null. The event records the acknowledging user's id.
        Events.Add(IncidentEvent.Create(OrganizationId, IncidentEventType.Acknowledged, note, userId));
    }

    /// <summary>
    /// Works from Open or Acknowledged. A null userId marks the resolution as automatic.
    /// </summary>
    public void Resolve(long? userId = null, string? note = null)
    {
        if (Status == IncidentStatus.Resolved)
            throw new ConflictException("Incident is already resolved.", "INCIDENT_ALREADY_RESOLVED");

        Status = IncidentStatus.Resolved;
        ResolvedAt = DateTime.UtcNow;

        // For example, Resolve(42) gives "Manually resolved", Resolve(42, "fixed") gives "fixed",
        // and Resolve() gives "Auto-resolved: check passed". A note passed without a user id is
        // ignored.
        var message = userId.HasValue ? (note ?? "Manually resolved") : "Auto-resolved: check passed";
        Events.Add(IncidentEvent.Create(OrganizationId, IncidentEventType.Resolved, message, userId));
    }
}
