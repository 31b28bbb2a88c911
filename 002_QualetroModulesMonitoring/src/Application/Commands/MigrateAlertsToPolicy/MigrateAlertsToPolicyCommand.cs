using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.MigrateAlertsToPolicy;

/// <summary>
/// Converts the existing per-monitor <c>monitor_alert</c>
/// rules in a project into per-monitor auto-policies — one policy (draft v1) per monitor with at
/// least one legacy rule, containing all of that monitor's thresholds. Idempotent; rules with an
/// invalid condition shape are skipped and left on the legacy path (dropped under consolidated
/// governance).
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess]
public record MigrateAlertsToPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    long UserId) : ICommand<MigrateAlertsToPolicyResult>, IProjectScoped;

/// <summary>
/// Counts from one migration run. PoliciesCreated can be lower than MonitorsMigrated on reruns,
/// since the migration is idempotent; RulesConverted excludes rules with invalid condition shapes.
/// </summary>
public record MigrateAlertsToPolicyResult(int MonitorsMigrated, int PoliciesCreated, int RulesConverted);
