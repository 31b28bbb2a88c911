/*
 * Immutable request naming a source and a target environment in one project, asking to copy
 * environment auth between them and answered with an EnvironmentAuthDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CopyEnvironmentAuth;

/// <summary>
/// Both the tests:write permission and Editor access to the project are required.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CopyEnvironmentAuthCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SourceEnvironmentPublicId,
    Guid TargetEnvironmentPublicId,
    long UserId
) : ICommand<EnvironmentAuthDto>, IProjectScoped;
