using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitorAlert;

/// <summary>
/// Project access is resolved through the alert named by AlertPublicId rather than a project id.
/// Callers need monitoring:write and Admin on that alert's project.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.MonitorAlert, "AlertPublicId", TeamProjectRole.Admin)]
public record UpdateMonitorAlertCommand(
    long OrganizationId,
    Guid MonitorPublicId,
    Guid AlertPublicId,
    string? ConditionJson,
    int CooldownMinutes,
    bool IsEnabled,
    long ModifierUserId) : ICommand<MonitorAlertDto>;
