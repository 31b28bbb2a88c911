/*
 * Seven deprecation phases; PendingApproval and Rejected sit numerically after Cancelled.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum DeprecationPhase
{
    Announced,
    GracePeriod,
    SunsetPhase,
    Retired,
    Cancelled,
    PendingApproval,
    Rejected,
}
