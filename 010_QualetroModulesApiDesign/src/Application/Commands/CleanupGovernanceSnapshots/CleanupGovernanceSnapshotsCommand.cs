/*
 * Parameterless system command for cleaning up governance snapshots, and the result it reports.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CleanupGovernanceSnapshots;

[SystemRequest("Hangfire job (GovernanceSnapshotCleanupJob); runs without a user principal.")]
public record CleanupGovernanceSnapshotsCommand() : ICommand<CleanupGovernanceSnapshotsResult>;

/// <summary>
/// OldestRetainedDate is nullable, so a result may carry no date.
/// </summary>
public record CleanupGovernanceSnapshotsResult(
    int DeletedCount,
    DateTime? OldestRetainedDate);
