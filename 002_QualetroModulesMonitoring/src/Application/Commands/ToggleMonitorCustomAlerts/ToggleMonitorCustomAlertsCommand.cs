using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.ToggleMonitorCustomAlerts;

/// <summary>
/// Flips <c>UseCustomAlerts</c> — the consolidation "Custom alerts" toggle. Off reverts the monitor
/// to inheriting its folders' alert policies; on opts it out (its policies won't apply). The monitor's
/// own legacy <c>monitor_alert</c> rows are untouched either way (only mirrors / the rule engine read
/// policies). No-op when already in the requested state.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, "MonitorPublicId")]
public record ToggleMonitorCustomAlertsCommand(
    long OrganizationId,
    Guid MonitorPublicId,
    bool UseCustomAlerts,
    long ModifierUserId) : ICommand;
