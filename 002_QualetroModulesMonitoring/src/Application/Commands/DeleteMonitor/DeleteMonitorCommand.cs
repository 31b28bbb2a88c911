using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.DeleteMonitor;

/// <summary>Deletes a monitor.</summary>
/// <param name="DeleterUserId">Id of the user performing the deletion.</param>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, nameof(MonitorPublicId))]
public record DeleteMonitorCommand(
    long OrganizationId,
    Guid MonitorPublicId,
    long DeleterUserId) : ICommand;
