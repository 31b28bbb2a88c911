using Qualetro.Modules.Monitoring.Domain.Entities;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IIncidentDetectionService
{
    /// <summary>
    /// Evaluate whether the monitor should transition health status based on the latest check result.
    /// </summary>
    Task ProcessCheckResultAsync(Monitor monitor, MonitorCheck check, CancellationToken ct = default);
}
