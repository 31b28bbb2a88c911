using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IMaintenanceWindowService
{
    /// <summary>
    /// Returns true if the given monitor is currently inside an active maintenance window.
    /// </summary>
    Task<bool> IsInMaintenanceAsync(long monitorId, CancellationToken ct = default);

    /// <summary>
    /// Returns the set of windows that are currently active for this monitor.
    /// </summary>
    Task<IReadOnlyList<MaintenanceWindow>> GetActiveWindowsForMonitorAsync(long monitorId, CancellationToken ct = default);

    /// <summary>
    /// List windows for this monitor in a date range.
    /// </summary>
    Task<IReadOnlyList<MaintenanceWindow>> GetWindowsForMonitorInRangeAsync(long monitorId, DateTime from, DateTime to, CancellationToken ct = default);
}
