using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.DeleteProject;

/// <summary>
/// Deleting takes the separate projects delete permission, not write, on top of project Member
/// role.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Member)]
[RequirePermission(PermissionKeys.Projects.Delete)]
public record DeleteProjectCommand(Guid ProjectPublicId, long UserId) : ICommand, IProjectScoped;
