/*
 * Request to turn auto-sync on or off for one snapshot, located by project, documentation, version
 * and snapshot public ids, with no result value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SetSnapshotAutoSync;

[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record SetSnapshotAutoSyncCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SnapshotPublicId,
    bool AutoSyncEnabled,
    long UserId
) : ICommand, IProjectScoped;
