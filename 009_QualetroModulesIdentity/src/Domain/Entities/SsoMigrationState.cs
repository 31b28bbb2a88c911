using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A member's move to single sign-on after a verified domain of the organization was made
/// SSO-only; until GracePeriodEndsAt the member may still sign in the old way.
/// </summary>
public class SsoMigrationState : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long UserId { get; private set; }
    public long VerifiedDomainId { get; private set; }
    public DateTime GracePeriodEndsAt { get; private set; }

    private SsoMigrationState() { }

    public static SsoMigrationState Start(long organizationId, long userId, long verifiedDomainId, DateTime gracePeriodEndsAt)
    {
        return new SsoMigrationState
        {
            OrganizationId = organizationId,
            UserId = userId,
            VerifiedDomainId = verifiedDomainId,
            GracePeriodEndsAt = gracePeriodEndsAt,
        };
    }
}
