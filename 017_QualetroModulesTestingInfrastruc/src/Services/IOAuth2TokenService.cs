/*
 * Two token calls that both return OAuth2TokenResult: one takes a config and an optional
 * authorization code, the other takes a config and a refresh token.
 */
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IOAuth2TokenService
{
    Task<OAuth2TokenResult> RequestTokenAsync(
        OAuth2AuthConfig config,
        string? authorizationCode,
        CancellationToken ct);

    Task<OAuth2TokenResult> RefreshTokenAsync(
        OAuth2AuthConfig config,
        string refreshToken,
        CancellationToken ct);
}
