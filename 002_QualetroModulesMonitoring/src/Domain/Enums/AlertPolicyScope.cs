/*
 * Levels an alert policy can target, with explicit values 0 to 2.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum AlertPolicyScope
{
    Monitor = 0,
    ApiSpec = 1,
    Environment = 2,
}
