using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.TriggerMonitorCheck;

// Manually triggers an immediate check for a monitor. Requires monitoring:write
// permission and project Editor access via the monitor's project.
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(
    resource: ProjectScopedResource.Monitor,
    idProperty: "MonitorPublicId",
    minimumRole: TeamProjectRole.Editor)]
public record TriggerMonitorCheckCommand(
    long OrganizationId,
    Guid MonitorPublicId
) : ICommand<MonitorCheckDto>;
