/*
 * Alert lifecycle values: Idle, Firing or Acknowledged, fixed at 0 to 2.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum AlertState
{
    Idle = 0,
    Firing = 1,
    Acknowledged = 2,
}
