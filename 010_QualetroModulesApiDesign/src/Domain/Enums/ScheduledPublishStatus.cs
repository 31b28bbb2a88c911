/*
 * Scheduled publish states Pending, Executed, Cancelled or Failed; Pending is zero.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum ScheduledPublishStatus
{
    Pending,
    Executed,
    Cancelled,
    Failed,
}
