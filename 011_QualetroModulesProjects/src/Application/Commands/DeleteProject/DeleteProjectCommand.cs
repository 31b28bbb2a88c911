using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.DeleteProject;

/// <summary>
/// Deleting takes the separate projects delete permission, not write, on top of project Editor
/// role.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission(Permissions.ProjectsDelete)]
public record DeleteProjectCommand(Guid ProjectPublicId, long UserId) : ICommand, IProjectScoped;
