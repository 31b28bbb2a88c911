using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.CreateMonitorMaintenanceWindow;

/// <summary>
/// Needs monitoring:write, and the caller must be at least an Editor on the project that owns the
/// monitor named by MonitorPublicId.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, nameof(MonitorPublicId), TeamProjectRole.Editor)]
public record CreateMonitorMaintenanceWindowCommand(
  long OrganizationId,
  long UserId,
  Guid MonitorPublicId,
  string Title,
  DateTime StartsAt,
  DateTime EndsAt) : ICommand<MaintenanceWindowDto>;
