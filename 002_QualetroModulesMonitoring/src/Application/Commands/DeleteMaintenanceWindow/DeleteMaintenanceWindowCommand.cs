using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.DeleteMaintenanceWindow;

/// <summary>
/// Delete a maintenance window.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.MaintenanceWindow, nameof(WindowPublicId))]
public record DeleteMaintenanceWindowCommand(
    long OrganizationId,
    long UserId,
    Guid WindowPublicId) : ICommand;
