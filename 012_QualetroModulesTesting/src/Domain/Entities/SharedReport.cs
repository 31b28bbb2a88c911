using System.Security.Cryptography;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// A link that shares one test run's report under a random token until ExpiresAt; revoking
/// soft-deletes it.
/// </summary>
public class SharedReport : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestRunId { get; private set; }
    public string ShareToken { get; private set; } = null!;
    public SharedReportAccessLevel AccessLevel { get; private set; }
    public DateTime ExpiresAt { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestRun TestRun { get; private set; } = null!;

    private SharedReport() { } // EF Core constructor

    /// <summary>
    /// OrganizationId is left unset here for the tenant rules to stamp. Every call draws a fresh
    /// token, so no two links share one.
    /// </summary>
    public static SharedReport Create(long testRunId, SharedReportAccessLevel accessLevel, DateTime expiresAt)
    {
        return new SharedReport
        {
            TestRunId = testRunId,
            AccessLevel = accessLevel,
            ExpiresAt = expiresAt,
            // 32 random bytes, URL-safe base64 without padding (43 characters).
            ShareToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_')
        };
    }

    /// <summary>
    /// The comparison is inclusive: at the exact ExpiresAt instant the link already counts as
    /// expired. ExpiresAt must be UTC to compare with UtcNow.
    /// </summary>
    public bool IsExpired() => DateTime.UtcNow >= ExpiresAt;

    public void ExtendExpiry(DateTime newExpiresAt)
    {
        // There is no check that the new time is later, so a past value expires the link at once.
        ExpiresAt = newExpiresAt;
    }

    public void Revoke(long? revokedBy = null)
    {
        // The token stays stored, and a second call re-stamps DeletedAt and DeletedBy.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = revokedBy;
    }
}
