/*
 * Carries the input for adding an alert to an existing monitor and yields a MonitorAlertDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.CreateMonitorAlert;

/// <summary>
/// Needs monitoring:write and at least the Editor role on the project that owns the monitor named
/// by MonitorPublicId.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, nameof(MonitorPublicId), TeamProjectRole.Editor)]
public record CreateMonitorAlertCommand(
  long OrganizationId,
  Guid MonitorPublicId,
  string AlertType,
  string ConditionJson,
  int CooldownMinutes,
  long CreatorUserId) : ICommand<MonitorAlertDto>;
