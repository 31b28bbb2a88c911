/*
 * System command that cleans up API design audit entries older than a retention window, and the
 * result it reports.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CleanupApiDesignAuditEntries;

[SystemRequest("Hangfire job (AuditLogCleanupJob); runs without a user principal.")]
public record CleanupApiDesignAuditEntriesCommand(
    int RetentionDays = 365) : ICommand<CleanupApiDesignAuditEntriesResult>;

public record CleanupApiDesignAuditEntriesResult(
    int DeletedCount,
    DateTime? OldestRetainedDate);
