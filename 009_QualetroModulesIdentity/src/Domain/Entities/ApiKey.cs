using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// An organization API key. Only the SHA-256 hash of the full key and a short display prefix are
/// stored; the raw key is shown once at creation. A key without scopes carries its creator's
/// rights; with scopes it is limited to them.
/// </summary>
public class ApiKey : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public string KeyHash { get; private set; } = null!;
    public string KeyPrefix { get; private set; } = null!;
    public long CreatedByUserId { get; private set; }
    public DateTime? ExpiresAt { get; private set; }
    public DateTime? LastUsedAt { get; private set; }
    public bool IsRevoked { get; private set; }
    public DateTime? RevokedAt { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    public Organization Organization { get; private set; } = null!;
    public User CreatedByUser { get; private set; } = null!;
    public ICollection<ApiKeyScope> Scopes { get; private set; } = new List<ApiKeyScope>();

    private ApiKey() { }

    public static ApiKey Create(
        string name,
        string keyHash,
        string keyPrefix,
        long organizationId,
        long userId,
        DateTime? expiresAt = null)
    {
        return new ApiKey
        {
            Name = name.Trim(),
            KeyHash = keyHash,
            KeyPrefix = keyPrefix,
            OrganizationId = organizationId,
            CreatedByUserId = userId,
            ExpiresAt = expiresAt,
        };
    }

    /// <summary>Adds one permission, optionally limited to one project (internal id).</summary>
    public void AddScope(string permission, long? projectId)
    {
        Scopes.Add(ApiKeyScope.Create(Id, permission, projectId));
    }

    /// <summary>Replaces the whole scope set; an empty list leaves the key unscoped.</summary>
    public void SetScopes(IEnumerable<(string Permission, long? ParameterisedOn)> scopes)
    {
        Scopes.Clear();
        foreach (var (permission, projectId) in scopes.Distinct())
        {
            AddScope(permission, projectId);
        }
    }

    /// <summary>
    /// Usable for authentication: not revoked, not deleted and not past its expiry.
    /// </summary>
    public bool IsValid() => !IsRevoked && !IsDeleted && (ExpiresAt is null || ExpiresAt > DateTime.UtcNow);

    /// <summary>Stamps LastUsedAt after a successful authentication with the key.</summary>
    public void UpdateLastUsed() => LastUsedAt = DateTime.UtcNow;

    public void Revoke()
    {
        if (IsRevoked)
        {
            return;
        }

        IsRevoked = true;
        RevokedAt = DateTime.UtcNow;
    }
}
