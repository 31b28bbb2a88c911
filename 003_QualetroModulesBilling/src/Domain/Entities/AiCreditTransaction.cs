/*
 * Records one AI-credit charge for an organization and user: the feature, the credit count, the
 * pool label and an optional usage-log link. All setters are private, so a row cannot change after
 * Create builds it.
 */
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Billing.Domain.Entities;

public class AiCreditTransaction : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long UserId { get; private set; }
    public string FeatureId { get; private set; } = null!;
    public int CreditsUsed { get; private set; }
    public Guid? AiUsageLogPublicId { get; private set; }
    public CreditSource Source { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private AiCreditTransaction() { }

    public static AiCreditTransaction Create(
        long organizationId, long userId, string featureId,
        int creditsUsed, CreditSource source, Guid? aiUsageLogPublicId = null)
    {
        // CreatedAt comes from UtcNow here, not from the caller, and the usage-log link stays null
        // when it is omitted.
        return new AiCreditTransaction
        {
            OrganizationId = organizationId,
            UserId = userId,
            FeatureId = featureId,
            CreditsUsed = creditsUsed,
            Source = source,
            AiUsageLogPublicId = aiUsageLogPublicId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
