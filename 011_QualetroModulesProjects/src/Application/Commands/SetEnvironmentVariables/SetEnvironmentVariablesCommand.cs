using MediatR;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.SetEnvironmentVariables;

/// <summary>
/// Needs project Editor role and the projects write permission. The whole Variables list arrives in
/// one command, and the reply is a list of environment variable DTOs.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission(Permissions.ProjectsWrite)]
public record SetEnvironmentVariablesCommand(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    IReadOnlyList<SetVariableItem> Variables,
    long UserId)
    : ICommand<IReadOnlyList<EnvironmentVariableDto>>, IProjectScoped;
