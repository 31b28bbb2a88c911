/*
 * Request to change one environment of a project, which is found by its public id; the three
 * optional flags default to null.
 */
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.UpdateEnvironment;

/// <summary>
/// The command declares two requirements: the Editor role on the project and the projects:write
/// permission.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("projects:write")]
public record UpdateEnvironmentCommand(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    string? Name,
    EnvironmentType? Type,
    string? BaseUrl,
    long UserId,
    bool? FreezesVersion = null,
    bool? IsDocsSource = null,
    bool? IsMockSource = null) : ICommand, IProjectScoped;
