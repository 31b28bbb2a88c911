/*
 * Fuzzing levels; Off is value 0, so it is the default.
 */
namespace Qualetro.Modules.Security.Domain.Enums;

public enum FuzzingIntensity
{
    Off,
    Low,
    Medium,
    High,
}
