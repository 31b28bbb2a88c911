using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CleanupAuditLogs;

/// <summary>
/// Deletes audit logs older than the configured retention threshold.
/// System activity logs are retained for 90 days by default.
/// </summary>
// Hangfire-only command (AuditLogCleanupJob) — no user principal. Carries
// `[SystemRequest]` so the cross-module authorization pipeline passes it through.
[SystemRequest("Hangfire job (AuditLogCleanupJob); runs without a user principal.")]
public record CleanupAuditLogsCommand(
    int SystemRetentionDays = 90) : ICommand<CleanupAuditLogsResult>;

/// <summary>Result of a cleanup operation.</summary>
public record CleanupAuditLogsResult(
    int DeletedCount,
    DateTime? OldestRetainedDate);
