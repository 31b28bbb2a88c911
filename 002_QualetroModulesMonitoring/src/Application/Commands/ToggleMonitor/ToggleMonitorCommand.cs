/*
 * Requests a target enabled state for one monitor, named by public ID, with the modifying user; it
 * yields a MonitorDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.ToggleMonitor;

[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, "MonitorPublicId")]
public record ToggleMonitorCommand(
    long OrganizationId,
    Guid MonitorPublicId,
    bool IsEnabled,
    long ModifierUserId) : ICommand<MonitorDto>;
