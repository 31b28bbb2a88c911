/*
 * Command that tries an auth configuration against a test URL within a project and returns the
 * test result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Commands.TestAuthConfig;

[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record TestAuthConfigCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string TestUrl,
    string? HttpMethod,
    SetAuthConfigRequest? AuthConfig,
    Guid? EnvironmentPublicId,
    long UserId
) : ICommand<TestAuthResultDto>, IProjectScoped;
