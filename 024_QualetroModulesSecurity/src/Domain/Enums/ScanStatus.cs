namespace Qualetro.Modules.Security.Domain.Enums;

/// <summary>
/// Lifecycle of a scan execution record.
/// </summary>
public enum ScanStatus
{
    /// <summary>
    /// Queued is value 0, the first step of the lifecycle.
    /// </summary>
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
}
