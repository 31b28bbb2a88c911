/*
 * Looks up a monitor's project name and, when the monitor has an environment, that environment's
 * name, so alerts can show them. Both values come from the projects module. Any exception during
 * either lookup is logged as a warning and turns into the all-null context instead of propagating.
 * That includes cancellation of the token.
 */
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Projects.Contracts;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public class MonitorAlertContextResolver : IMonitorAlertContextResolver
{
    private readonly IProjectsModule _projects;
    private readonly ILogger<MonitorAlertContextResolver> _logger;

    public MonitorAlertContextResolver(
        IProjectsModule projects,
        ILogger<MonitorAlertContextResolver> logger)
    {
        _projects = projects;
        _logger = logger;
    }

    public async Task<MonitorAlertContext> ResolveAsync(Monitor monitor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(monitor);

        try
        {
        var projectName = await _projects.GetProjectNameAsync(
            monitor.OrganizationId,
            monitor.ProjectId,
            cancellationToken);

            // Without an environment id the second projects-module call is skipped, and the
            // environment name stays null.
            if (!monitor.EnvironmentId.HasValue)
            {
                return new MonitorAlertContext(projectName, null);
            }

            var environmentId = monitor.EnvironmentId.Value;
            var environments = await _projects.GetEnvironmentsForProjectAsync(monitor.ProjectId, cancellationToken);
            // The name stays null when no environment in the project's list has the monitor's id.
            var environmentName = environments.FirstOrDefault(e => e.Id == environmentId)?.Name;

            return new MonitorAlertContext(projectName, environmentName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to resolve alert context for monitor {MonitorId}",
                monitor.Id);

            return MonitorAlertContext.Empty;
        }
    }
}
