/*
 * Contract for scheduling monitors: register by id or by entity, unregister by id, and run one
 * scheduled check.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IMonitorScheduleService
{
    Task RegisterMonitorAsync(long monitorId, CancellationToken ct = default);
    Task RegisterMonitorAsync(Qualetro.Modules.Monitoring.Domain.Entities.Monitor monitor, CancellationToken ct = default);
    Task UnregisterMonitorAsync(long monitorId, CancellationToken ct = default);
    /// <summary>
    /// Has no cancellation token, unlike the other three methods.
    /// </summary>
    Task ExecuteScheduledCheckAsync(long monitorId);
}
