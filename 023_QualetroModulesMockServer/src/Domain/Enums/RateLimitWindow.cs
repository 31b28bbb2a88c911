/*
 * Rate-limit window lengths; unset values read PerSecond, the 0 member.
 */
namespace Qualetro.Modules.MockServer.Domain.Enums;

public enum RateLimitWindow
{
    PerSecond = 0,
    PerMinute = 1,
    PerHour   = 2,
}
