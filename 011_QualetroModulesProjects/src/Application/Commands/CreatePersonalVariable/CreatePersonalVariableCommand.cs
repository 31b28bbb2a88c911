/*
 * Immutable request to add one user's personal variable, optionally secret, to a project
 * environment; handling it yields a PersonalVariableDto.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.CreatePersonalVariable;

/// <summary>
/// Declares both an Editor role on the project and organization membership.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequireOrgMembership]
public record CreatePersonalVariableCommand(
    string Key,
    string Value,
    bool IsSecret,
    string? Description,
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    long UserId
) : ICommand<PersonalVariableDto>, IProjectScoped;
