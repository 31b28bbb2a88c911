/*
 * Monitor health values; Unknown is zero, so it is the default.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum MonitorStatus
{
    Unknown = 0,
    Up = 1,
    Degraded = 2,
    Down = 3,
    WaitingForDeployment = 4,
}
