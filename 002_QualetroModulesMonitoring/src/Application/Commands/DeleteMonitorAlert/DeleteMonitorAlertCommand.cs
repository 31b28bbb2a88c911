using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.DeleteMonitorAlert;

/// <summary>
/// Deletes a single monitor-level alert.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.MonitorAlert, nameof(AlertPublicId))]
public record DeleteMonitorAlertCommand(
    long OrganizationId,
    Guid MonitorPublicId,
    Guid AlertPublicId) : ICommand;
