/*
 * Maintenance window targets, using the same three values as AlertPolicyScope.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum MaintenanceWindowScope
{
    Monitor = 0,
    ApiSpec = 1,
    Environment = 2,
}
