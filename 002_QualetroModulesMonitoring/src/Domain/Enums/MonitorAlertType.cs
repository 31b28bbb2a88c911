/*
 * Four conditions a monitor alert can report, from Downtime to SchemaDrift.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum MonitorAlertType
{
    Downtime = 0,
    LatencyThreshold = 1,
    ErrorRate = 2,
    SchemaDrift = 3,
}
