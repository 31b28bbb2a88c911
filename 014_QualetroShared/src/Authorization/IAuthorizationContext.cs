namespace Qualetro.Shared.Authorization;

/// <summary>
/// The caller as the authorization pipeline sees it: identity, organization context, role and
/// API-key scopes.
/// </summary>
public interface IAuthorizationContext
{
    bool IsAuthenticated { get; }
    long? UserId { get; }
    long? OrganizationId { get; }
    Guid? OrganizationPublicId { get; }
    bool IsApiKeyAuthenticated { get; }

    /// <summary>The key's scopes; null for an unscoped key or a non-key caller.</summary>
    IReadOnlyList<ApiKeyScopeInfo>? ApiKeyScopes { get; }

    /// <summary>The caller's role in the current organization; null when not an active member.</summary>
    Task<MemberRole?> GetCurrentRoleAsync(CancellationToken ct = default);

    /// <summary>The permissions of the caller's custom role; null when none.</summary>
    Task<IReadOnlyList<string>?> GetCustomPermissionsAsync(CancellationToken ct = default);

    Task<bool> IsEmailVerifiedAsync(CancellationToken ct = default);
}
