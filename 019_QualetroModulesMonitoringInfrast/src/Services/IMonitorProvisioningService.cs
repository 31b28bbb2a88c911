namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IMonitorProvisioningService
{
    /// <summary>
    /// Create or update Monitor rows from the given per-item descriptions.
    /// Returns a summary result.
    /// </summary>
    Task<MonitorProvisionResult> ProvisionAsync(
        MonitorProvisionContext context,
        IReadOnlyList<MonitorProvisionItem> items,
        CancellationToken cancellationToken = default);
}
