/*
 * Returns a token string, possibly null, for an OAuth2 config and an environment id.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IOAuth2TokenRefreshService
{
    Task<string?> EnsureValidTokenAsync(OAuth2AuthConfig config, long environmentId, CancellationToken ct);
}
