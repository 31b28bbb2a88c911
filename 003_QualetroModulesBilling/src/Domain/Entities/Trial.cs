using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Billing.Domain.Entities;

/// <summary>
/// One 14-day paid-tier trial per row, with its own small AI-credit grant that is separate from the
/// monthly balances.
/// </summary>
public class Trial : AuditableEntity, ITenantEntity
{
    public const int TrialGrantAmount = 100;

    public long OrganizationId { get; private set; }
    public PlanTier TrialTier { get; private set; }
    public DateTime StartsAt { get; private set; }
    public DateTime ExpiresAt { get; private set; }

    public TrialStatus Status { get; private set; }
    public DateTime? ConvertedAt { get; private set; }

    // Trial-only AI-credit budget, valid until ExpiresAt. Unused grant credits forfeit
    // on expiry.
    public int GrantCredits { get; private set; }
    public int ConsumedGrantCredits { get; private set; }

    private Trial() { }

    public static Trial Start(long organizationId, PlanTier tier, DateTime utcNow)
    {
        // The Free tier is rejected because it has nothing to trial.
        if (tier == PlanTier.Free)
            throw new InvalidOperationException("Cannot trial the Free tier.");

        return new Trial
        {
            OrganizationId = organizationId,
            TrialTier = tier,
            StartsAt = utcNow,
            ExpiresAt = utcNow.AddDays(14),
            Status = TrialStatus.Active,
            GrantCredits = TrialGrantAmount,
            ConsumedGrantCredits = 0
        };
    }

    public int RemainingGrantCredits() => Math.Max(0, GrantCredits - ConsumedGrantCredits);

    public int ConsumeGrantCredits(int amount)
    {
        if (amount <= 0) return 0;
        var remaining = RemainingGrantCredits();
        var taken = Math.Min(amount, remaining);
        ConsumedGrantCredits += taken;
        return taken;
    }

    /// <summary>Marks the remaining grant as forfeited without changing the row's status.</summary>
    public void ForfeitGrantCredits() => ConsumedGrantCredits = GrantCredits;

    /// <summary>
    /// Whether the trial is currently in effect at <paramref name="utcNow"/>: status is Active AND
    /// the wall clock is still inside the 14-day window. Reconciles the persisted Status enum with
    /// the date so an organization doesn't keep its paid permissions after expiry even before the
    /// status has been updated.
    /// </summary>
    public bool IsActive(DateTime utcNow) => Status == TrialStatus.Active && utcNow < ExpiresAt;

    /// <summary>
    /// How many whole-day-rounded-up days remain in the trial at <paramref name="utcNow"/>.
    /// Rounded UP via <see cref="Math.Ceiling(double)"/> so a trial ending 14.5 hours from now
    /// reports 1 day remaining rather than 0. Returns 0 when the trial isn't active
    /// or has already passed its expiry — never negative.
    /// </summary>
    public int DaysRemaining(DateTime utcNow)
    {
        // Expired or Converted trials report 0 even if the date window has not ended yet.
        if (Status != TrialStatus.Active) return 0;
        var remaining = ExpiresAt - utcNow;
        if (remaining.TotalSeconds <= 0) return 0;
        // Example: 14.5 hours left is about 0.6 days, which rounds up to 1; exactly 14 days left
        // gives 14.
        return (int)Math.Ceiling(remaining.TotalDays);
    }

    public void Expire() => Status = TrialStatus.Expired;
    public void Convert(DateTime utcNow)
    {
        Status = TrialStatus.Converted;
        ConvertedAt = utcNow;
    }
}
