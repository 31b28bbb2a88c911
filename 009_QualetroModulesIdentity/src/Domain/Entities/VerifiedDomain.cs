using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// An email domain an organization claims, proven by a DNS TXT record holding VerificationToken.
/// Once verified it can be made SSO-only (<see cref="SsoRequired"/>).
/// </summary>
public class VerifiedDomain : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }

    /// <summary>Lower-case host name without a trailing dot (see <see cref="NormalizeDomain"/>).</summary>
    public string Domain { get; private set; } = null!;

    public string VerificationToken { get; private set; } = null!;
    public DomainVerificationMethod VerificationMethod { get; private set; }
    public DateTime? VerifiedAt { get; private set; }
    public bool SsoRequired { get; private set; }

    /// <summary>The SSO connection that sign-in under this domain must use while SSO is required.</summary>
    public long? SsoConnectionId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private VerifiedDomain() { }

    /// <summary>Trims, lower-cases and drops a trailing dot: " Example.COM. " gives "example.com".</summary>
    public static string NormalizeDomain(string domain) => domain.Trim().TrimEnd('.').ToLowerInvariant();

    public static VerifiedDomain Create(long organizationId, string domain)
    {
        return new VerifiedDomain
        {
            OrganizationId = organizationId,
            Domain = NormalizeDomain(domain),
            VerificationToken = SecureTokens.GenerateBase64Url(24),
            VerificationMethod = DomainVerificationMethod.DnsTxt,
        };
    }

    public void MarkVerified() => VerifiedAt ??= DateTime.UtcNow;

    /// <summary>Turning SSO off also drops the connection link.</summary>
    public void SetSsoRequired(bool ssoRequired, long? ssoConnectionId = null)
    {
        SsoRequired = ssoRequired;
        SsoConnectionId = ssoRequired ? ssoConnectionId : null;
    }

    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }
}
