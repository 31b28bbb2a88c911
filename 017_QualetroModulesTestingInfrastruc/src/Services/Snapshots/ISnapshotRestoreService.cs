using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;

/// <summary>
/// Light caller. Reads schema from project, cap from org/user, increments
/// RestoreCount and refuses past the per-org cap. Splits the parent seed TCs
/// into restore-tagged vs. copy-tagged groups and runs each group as its own
/// (nested) seed execution so the per-step <c>IsRestore</c> flag and the
/// snapshot's <c>WasRestored</c> flag stay in lockstep across two transaction
/// families — restore TCs only see WasRestored=true; copy TCs only see false.
///
/// Returns a <see cref="SnapshotRestoreOutcome"/> carrying the aggregated
/// per-TC DTOs for both runs so the endpoint can render testCaseResults.
/// </summary>
public interface ISnapshotRestoreService
{
    /// <summary>
    /// Restore runs are capped per organization, with RestoreCount incremented each time.
    /// Restore-tagged and copy-tagged cases run as separate nested seed executions so each sees
    /// only its own WasRestored value.
    /// </summary>
    Task<SnapshotRestoreOutcome> RestoreAsync(
        Snapshot snapshot,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        FixtureCache fixtureCache,
        Seed baseSeed,
        CancellationToken cancellationToken,
        SeedExecutionContext? seedContext = null);
}
