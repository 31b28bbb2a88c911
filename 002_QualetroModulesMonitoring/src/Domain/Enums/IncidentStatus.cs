/*
 * Incident states from Open through Acknowledged to Resolved, valued 0–2.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum IncidentStatus
{
    Open = 0,
    Acknowledged = 1,
    Resolved = 2,
}
