using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.CreateGroupMaintenanceWindow;

/// <summary>
/// Creates a maintenance window that covers the monitors in a project
/// group. The supplied <paramref name="Scope"/> determines whether the
/// suppression covers the whole group or only a specific environment
/// or per-spec slice.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateGroupMaintenanceWindowCommand(
    long OrganizationId,
    long UserId,
    Guid ProjectPublicId,
    string Title,
    DateTime StartsAt,
    DateTime EndsAt,
    string Scope,
    Guid? EnvironmentId,
    Guid? ApiSpecId,
    Guid? MonitorId,
    bool IsRecurring = false,
    string? CronExpression = null,
    int? DurationMinutes = null)
    : ICommand<MaintenanceWindowDto>, IProjectScoped;
