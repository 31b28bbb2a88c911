using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RequestOAuth2Token;

/// <summary>
/// Executes the OAuth2 <c>authorization_code</c> grant for the named token.
/// The caller must have obtained the one-time authorization code from the
/// external IdP (via the redirect URI) before calling this command.
/// On success the access token is persisted and returned.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess]
public record RequestOAuth2TokenCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    string TokenName,
    string AuthorizationCode,
    long UserId,
    Guid? SuitePublicId = null)
    : ICommand<OAuth2TokenDto>, IProjectScoped;
