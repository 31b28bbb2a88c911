using Qualetro.Modules.Monitoring.Domain.Entities;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Works on the monitor and check passed in; returns only alerts whose state changed.
/// </summary>
public interface IAlertEvaluationService
{
    /// <summary>
    /// Look at all enabled alerts and evaluate them against the latest check.
    /// Returns the alerts that produced a state transition.
    /// </summary>
    Task<IReadOnlyList<MonitorAlert>> EvaluateAlertsAsync(
        Monitor monitor,
        MonitorCheck check,
        CancellationToken ct = default);
}
