/*
 * Command record asking to move a scenario folder within a project to a new parent; the parent id
 * may be null.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.MoveScenarioFolder;

/// <summary>
/// Requires tests:write plus the Editor role on the project.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MoveScenarioFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FolderPublicId,
    Guid? NewParentFolderPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
