using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.RemoveApiSpecSnapshot;

/// <summary>
/// Deleting a snapshot needs docs:write and admin access; the version and snapshot ids together
/// locate it.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record RemoveApiSpecSnapshotCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SnapshotPublicId,
    long DeletedByUserId) : ICommand, IProjectScoped;
