/*
 * Request to change a project's name and description, with the same Editor role and projects:write
 * requirements as environment updates.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.UpdateProject;

[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("projects:write")]
public record UpdateProjectCommand(Guid ProjectPublicId, string? Name, string? Description, long UserId)
    : ICommand, IProjectScoped;
