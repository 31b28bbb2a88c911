/*
 * Requests removing the authentication settings of one project environment; it needs "tests:write"
 * and Editor project access.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteEnvironmentAuth;

[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteEnvironmentAuthCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    long UserId
) : ICommand, IProjectScoped;
