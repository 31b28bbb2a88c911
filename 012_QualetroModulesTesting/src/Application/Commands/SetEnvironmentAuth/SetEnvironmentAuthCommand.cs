/*
 * Immutable request to set one environment's auth configuration from a SetAuthConfigRequest,
 * scoped by organization and project and made by the given user; handling it yields an
 * EnvironmentAuthDto.
 */
using Qualetro.Modules.Testing.Application.Validation;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.SetEnvironmentAuth;

/// <summary>
/// Needs the tests:write permission and the Admin project role, checked against the ProjectPublicId
/// the record carries directly.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record SetEnvironmentAuthCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    SetAuthConfigRequest Config,
    long UserId) : ICommand<EnvironmentAuthDto>, IProjectScoped;
