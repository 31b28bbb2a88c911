using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// An OAuth2 token obtained for an environment; the token strings are stored encrypted. Only the
/// active token of an environment is used; a new one deactivates the old.
/// </summary>
public class OAuth2Token : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long EnvironmentId { get; private set; }
    public string TokenName { get; private set; } = null!;
    public string AccessToken { get; private set; } = null!;
    public string? RefreshToken { get; private set; }
    public DateTime? ExpiresAt { get; private set; }
    public string? Scope { get; private set; }
    public OAuth2GrantType GrantType { get; private set; }
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// A token without an expiry never expires.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value <= DateTime.UtcNow;

    private OAuth2Token() { } // EF Core constructor

    public static OAuth2Token Create(
        long environmentId,
        string tokenName,
        string accessToken,
        string? refreshToken,
        DateTime? expiresAt,
        string? scope,
        OAuth2GrantType grantType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenName);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        return new OAuth2Token
        {
            EnvironmentId = environmentId,
            TokenName = tokenName,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt,
            Scope = scope,
            GrantType = grantType,
            IsActive = true
        };
    }

    /// <summary>
    /// A refresh that returns no new refresh token keeps the old one.
    /// </summary>
    public void UpdateToken(string accessToken, string? refreshToken, DateTime? expiresAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        AccessToken = accessToken;
        RefreshToken = refreshToken ?? RefreshToken;
        ExpiresAt = expiresAt;
    }

    public void Deactivate()
    {
        IsActive = false;
    }
}
