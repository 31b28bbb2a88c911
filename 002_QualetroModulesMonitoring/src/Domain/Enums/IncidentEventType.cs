/*
 * Five kinds of incident events, each with a fixed numeric value.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum IncidentEventType
{
    Opened = 0,
    Acknowledged = 1,
    Resolved = 2,
    NoteAdded = 3,
    Escalated = 4,
}
