/*
 * Returns an OAuth1AuthConfig computed from a config, the HTTP method, the URL and an optional
 * body.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IOAuth1SignatureService
{
    Task<OAuth1AuthConfig> GenerateAuthDataAsync(OAuth1AuthConfig config, string httpMethod, string requestUrl, string? requestBody);
}
