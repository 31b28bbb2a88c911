/*
 * Alert severities from Info through Warning to Critical; Info is zero.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum AlertSeverity
{
    Info,
    Warning,
    Critical,
}
