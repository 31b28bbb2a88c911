using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Domain.Services;

/// <summary>
/// Determines whether a plan change constitutes an upgrade, downgrade,
/// or lateral move based on plan tier and billing interval ordering.
///
/// Classification rules:
///   1. Different plan tier → classify by tier ordering (Free &lt; Pro &lt; Team &lt; Enterprise)
///   2. Same plan tier, different interval → classify by interval ordering (Monthly &lt; Annual)
///   3. Same plan tier + same interval → NoChange
/// </summary>
public static class PlanChangeClassifier
{
    public static PlanChangeDirection Classify(
        PlanTier currentTier,
        BillingInterval currentInterval,
        PlanTier newTier,
        BillingInterval newInterval)
    {
        // Tier is compared by its underlying enum value, so the enum members must stay declared in
        // ascending tier order; reordering them flips upgrades and downgrades.
        if ((int)newTier > (int)currentTier)
            return PlanChangeDirection.Upgrade;

        if ((int)newTier < (int)currentTier)
            return PlanChangeDirection.Downgrade;

        // Same tier — check interval
        if (currentInterval == BillingInterval.Monthly && newInterval == BillingInterval.Annual)
            return PlanChangeDirection.Upgrade;

        // Interval only decides when tiers are equal, so a tier change always wins over any
        // interval change.
        if (currentInterval == BillingInterval.Annual && newInterval == BillingInterval.Monthly)
            return PlanChangeDirection.Downgrade;

        // Any interval pair other than Monthly/Annual in either direction lands here, including an
        // interval with no ordering defined.
        return PlanChangeDirection.NoChange; // Same tier + same interval
    }
}
