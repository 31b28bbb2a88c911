/*
 * Defines the background command that removes secret audit log entries older than a retention
 * window of 365 days by default, and its result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.CleanupSecretAuditLogs;

[SystemRequest("Hangfire job (AuditLogCleanupJob); runs without a user principal.")]
public record CleanupSecretAuditLogsCommand(int RetentionDays = 365) : ICommand<CleanupSecretAuditLogsResult>;

/// <summary>
/// OldestRetainedDate is nullable, so the result can carry no date.
/// </summary>
public record CleanupSecretAuditLogsResult(int DeletedCount, DateTime? OldestRetainedDate);
