/*
 * Lets other modules read monitoring data, each call scoped by organization: a monitor count, a
 * spec's published endpoints without monitors, and the names of monitors on write methods in an
 * environment.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Contracts;

public interface IMonitoringModule
{
    Task<int> GetMonitorCountAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UnmonitoredEndpointRowDto>> GetUnmonitoredPublishedEndpointsForSpecAsync(
        long organizationId, long projectId, long specId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetWriteMethodMonitorNamesForEnvironmentAsync(
        long organizationId, long environmentId, CancellationToken cancellationToken = default);
}
