using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Resolves HTTP Digest auth through an extra challenge round trip.
/// </summary>
public interface IDigestAuthHandler
{
    /// <summary>
    /// Executes the Challenge-Response step: sends an initial request to obtain the
    /// WWW-Authenticate challenge, then computes and returns the DigestAuthorizationHeader.
    /// The resolved DigestAuthConfig (with DigestAuthorizationHeader populated) is returned.
    /// </summary>
    Task<DigestAuthConfig> ResolveDigestAuthAsync(
        DigestAuthConfig config,
        string httpMethod,
        string requestUrl,
        string? requestBody,
        Dictionary<string, string> existingHeaders,
        int timeoutSeconds,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken ct);
}
