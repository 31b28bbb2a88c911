/*
 * Three schema drift severities, numbered upward from Info to Error.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum DriftSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
