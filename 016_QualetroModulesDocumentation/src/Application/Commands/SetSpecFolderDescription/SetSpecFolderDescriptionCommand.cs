/*
 * A command carrying the project, documentation, version and spec snapshot identifiers, a folder
 * path and the description text to set on that folder.
 */
using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SetSpecFolderDescription
{
    /// <summary>
    /// Callers need the docs:write permission and Editor role access to the project.
    /// </summary>
    [RequirePermission("docs:write")]
    [RequireProjectAccess(TeamProjectRole.Editor)]
    public record SetSpecFolderDescriptionCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid VersionPublicId,
        Guid SpecSnapshotPublicId,
        string FolderPath,
        string Description,
        long UserId
    ) : ICommand, IProjectScoped;
}
