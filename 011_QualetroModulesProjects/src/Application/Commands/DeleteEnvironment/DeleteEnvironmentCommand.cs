/*
 * Request to delete one environment of a project, returning no value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.DeleteEnvironment;

/// <summary>
/// Declares both a permission and an Editor project role.
/// </summary>
[RequirePermission("projects:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteEnvironmentCommand(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    long UserId
) : ICommand, IProjectScoped;
