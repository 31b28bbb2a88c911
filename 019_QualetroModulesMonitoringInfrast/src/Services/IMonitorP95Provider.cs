namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Returns the p95 response time per monitor of a project since a given time.
/// </summary>
public interface IMonitorP95Provider
{
    /// <summary>
    /// Keyed by monitor id.
    /// </summary>
    Task<IReadOnlyDictionary<long, double>> GetP95ForProjectAsync(
        long organizationId,
        long projectId,
        DateTime since,
        CancellationToken ct = default);
}
