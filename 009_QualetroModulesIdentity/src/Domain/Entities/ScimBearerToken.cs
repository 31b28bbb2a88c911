using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A bearer token an identity provider uses for SCIM provisioning of one organization. Only the
/// hash and a display prefix of the token are stored.
/// </summary>
public class ScimBearerToken : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public string TokenHash { get; private set; } = null!;
    public string TokenPrefix { get; private set; } = null!;
    public long CreatedByUserId { get; private set; }

    /// <summary>The SSO connection the token provisions for, if any.</summary>
    public long? SsoConnectionId { get; private set; }

    public DateTime? ExpiresAt { get; private set; }
    public bool IsRevoked { get; private set; }
    public DateTime? RevokedAt { get; private set; }
    public DateTime? LastUsedAt { get; private set; }
    public string? LastUsedIp { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public Organization Organization { get; private set; } = null!;
    public SsoConnection? SsoConnection { get; private set; }

    private ScimBearerToken() { }

    public static ScimBearerToken Create(
        string name,
        string tokenHash,
        string tokenPrefix,
        long organizationId,
        long createdByUserId,
        long? ssoConnectionId = null,
        DateTime? expiresAt = null)
    {
        return new ScimBearerToken
        {
            Name = name.Trim(),
            TokenHash = tokenHash,
            TokenPrefix = tokenPrefix,
            OrganizationId = organizationId,
            CreatedByUserId = createdByUserId,
            SsoConnectionId = ssoConnectionId,
            ExpiresAt = expiresAt,
        };
    }

    /// <summary>Usable: not revoked, not deleted and not past its expiry.</summary>
    public bool IsValid() => !IsRevoked && !IsDeleted && (ExpiresAt is null || ExpiresAt > DateTime.UtcNow);

    public void Revoke()
    {
        if (IsRevoked)
        {
            return;
        }

        IsRevoked = true;
        RevokedAt = DateTime.UtcNow;
    }

    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }

    public void UpdateLastUsed(string? ipAddress)
    {
        LastUsedAt = DateTime.UtcNow;
        LastUsedIp = ipAddress;
    }
}
