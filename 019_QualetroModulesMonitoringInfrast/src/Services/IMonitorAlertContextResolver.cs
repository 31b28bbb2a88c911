/*
 * Declares resolving a MonitorAlertContext from a Monitor entity asynchronously, with an optional
 * cancellation token.
 */
using Qualetro.Modules.Monitoring.Domain.Entities;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IMonitorAlertContextResolver
{
    Task<MonitorAlertContext> ResolveAsync(Monitor monitor, CancellationToken cancellationToken = default);
}
