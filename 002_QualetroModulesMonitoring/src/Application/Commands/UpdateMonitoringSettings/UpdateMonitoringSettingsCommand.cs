using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitoringSettings;

/// <summary>
/// Callers need the monitoring:write permission and Admin access to the project named by
/// ProjectPublicId. All six defaults are replaced together, so callers send every value, not only
/// the changed ones.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UpdateMonitoringSettingsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    int RetentionDays,
    int DefaultCheckIntervalSeconds,
    int DefaultTimeoutSeconds,
    int DefaultIncidentThreshold,
    string DefaultSchemaValidationMode,
    bool AutoCreateMonitorsOnSpecPublish,
    long ModifierUserId) : ICommand<MonitoringSettingsDto>, IProjectScoped;
