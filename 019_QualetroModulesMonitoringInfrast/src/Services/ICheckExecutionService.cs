/*
 * Declares running a check for a monitor id asynchronously and returning the resulting
 * MonitorCheck.
 */
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface ICheckExecutionService
{
    Task<MonitorCheck> ExecuteCheckAsync(long monitorId, CancellationToken ct = default);
}
