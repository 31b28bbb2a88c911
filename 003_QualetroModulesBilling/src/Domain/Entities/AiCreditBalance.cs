using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Billing.Domain.Entities;

/// <summary>
/// Per-organization, per-month AI-credit ledger. Each pool (included, rollover, top-up) keeps a
/// granted count and a consumed count, and overage is tracked separately.
/// </summary>
public class AiCreditBalance : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    /// <summary>
    /// Identifies the month this row covers; a new row is created per month rather than resetting
    /// counters in place.
    /// </summary>
    public int YearMonth { get; private set; }
    public int IncludedCredits { get; private set; }
    public int ConsumedCredits { get; private set; }
    public int RolledOverCredits { get; private set; }
    public int PurchasedTopUpCredits { get; private set; }
    public int OverageCredits { get; private set; }
    public int ConsumedRolloverCredits { get; private set; }
    public int ConsumedTopUpCredits { get; private set; }
    public DateTime LastResetAt { get; private set; }

    private AiCreditBalance() { }

    public static AiCreditBalance Create(long organizationId, int yearMonth, int includedCredits, int rolledOverCredits = 0)
    {
        return new AiCreditBalance
        {
            OrganizationId = organizationId,
            YearMonth = yearMonth,
            IncludedCredits = includedCredits,
            ConsumedCredits = 0,
            RolledOverCredits = rolledOverCredits,
            PurchasedTopUpCredits = 0,
            OverageCredits = 0,
            ConsumedRolloverCredits = 0,
            ConsumedTopUpCredits = 0,
            LastResetAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Gross capacity before any consumption, so it never shrinks as credits are used.
    /// </summary>
    public int GetTotalCredits() => IncludedCredits + RolledOverCredits + PurchasedTopUpCredits;
    public int GetRemainingCredits()
    {
        // Each pool is clamped at zero on its own, so an over-consumed pool cannot cancel out
        // credit left in another.
        var remainingIncluded = IncludedCredits - ConsumedCredits;
        var remainingRollover = RolledOverCredits - ConsumedRolloverCredits;
        var remainingTopUp = PurchasedTopUpCredits - ConsumedTopUpCredits;
        // Example: included 100/120 used, rollover 50/10, top-up 0/0 gives 0 + 40 + 0 = 40, not
        // 20.
        return Math.Max(0, remainingIncluded) + Math.Max(0, remainingRollover) + Math.Max(0, remainingTopUp);
    }

    /// <summary>
    /// Returns how many of the included (plan-granted) credits are still unused this month —
    /// the pool that would otherwise be forfeited at year-month rollover. Excludes rollover and
    /// top-up credits, which have their own carry-forward semantics.
    /// </summary>
    public int GetUnusedIncludedCredits() => Math.Max(0, IncludedCredits - ConsumedCredits);

    public bool CanConsume(int amount, bool overageAllowed)
    {
        // With overage allowed this is always true, even for amounts far above what remains.
        if (GetRemainingCredits() >= amount)
            return true;

        return overageAllowed;
    }

    /// <summary>
    /// Consumes <paramref name="amount"/> credits, drawing from pools in this order to match
    /// the plan's promise that included credits are consumed before top-up credits:
    ///   1. Included (the plan-granted pool)
    ///   2. Rollover (last month's unconsumed included credits, retained by <c>ResetMonthlyIfNeededAsync</c>)
    ///   3. Top-up (purchased add-on packs — the paid-for safety net)
    ///   4. Overage — if any pool is short and <paramref name="overageAllowed"/> is true
    ///
    /// Returns the dominant source for the transaction row — the highest-tier pool this consume
    /// drew > 0 from (Included → Rollover → TopUp) or Overage when usage exceeded paid capacity.
    /// The breakdown columns are the source of truth for refund math; this return value is for
    /// transaction-log queries that want a single label per call.
    /// </summary>
    public CreditSource ConsumeCredits(int amount, bool overageAllowed)
    {
        // Zero or negative amounts change nothing and are labelled Included so callers always get
        // a source back.
        if (amount <= 0)
            return CreditSource.Included;

        var remaining = amount;
        // Seed the dominant source as the highest-priority pool we'll actually touch. If
        // Included covers `amount` on its own this stays CreditSource.Included, and the
        // chain bumps up the tier each time a pool runs out mid-call.
        var dominant = CreditSource.Included;

        var includedAvail = IncludedCredits - ConsumedCredits;
        if (includedAvail > 0)
        {
            var take = Math.Min(remaining, includedAvail);
            ConsumedCredits += take;
            remaining -= take;
        }

        // Returns early so a call served fully by Included never reports a lower-priority source.
        if (remaining <= 0)
            return CreditSource.Included;

        var rolloverAvail = RolledOverCredits - ConsumedRolloverCredits;
        if (rolloverAvail > 0)
        {
            var take = Math.Min(remaining, rolloverAvail);
            ConsumedRolloverCredits += take;
            remaining -= take;
            // The dominant label moves down to the last pool touched. Example: need 30 with 10
            // included and 50 rollover left gives Rollover.
            dominant = CreditSource.Rollover;
        }

        if (remaining <= 0)
            return dominant;

        var topUpAvail = PurchasedTopUpCredits - ConsumedTopUpCredits;
        if (topUpAvail > 0)
        {
            var take = Math.Min(remaining, topUpAvail);
            ConsumedTopUpCredits += take;
            remaining -= take;
            dominant = CreditSource.TopUp;
        }

        if (remaining <= 0)
            return dominant;

        // Genuine overage — every pool is drained and the caller asked us to bill past allowance.
        if (!overageAllowed)
            throw new InvalidOperationException($"Insufficient credits: need {amount}, available {amount - remaining}. Overage not allowed on this plan.");

        // Only the shortfall is billed as overage. Example: need 30 with 25 left across all pools
        // adds 5 overage.
        OverageCredits += remaining;
        return CreditSource.Overage;
    }

    public void AddTopUpCredits(int credits)
    {
        if (credits <= 0) return;
        PurchasedTopUpCredits += credits;
    }

    // Keep the old method for backwards compatibility
    public void GrantCredits(int credits)
    {
        if (credits <= 0) return;
        // Adds to the included pool, unlike AddTopUpCredits; non-positive amounts are ignored.
        IncludedCredits += credits;
    }

    /// <summary>
    /// Raises <see cref="IncludedCredits"/> to at least <paramref name="minimum"/>.
    /// Used when a plan upgrade needs to set the period's allowance to the new tier's monthly
    /// entitlement. Never lowers the current allowance.
    /// </summary>
    public void EnsureMinimumIncludedCredits(int minimum)
    {
        if (minimum <= IncludedCredits) return;
        IncludedCredits = minimum;
    }

    /// <summary>
    /// Consumes from the included-credits pool only. Returns how many were actually taken
    /// (capped at what's available, never negative). Caller supplies the pre-consumption
    /// availability check; this method trusts the caller that <paramref name="amount"/> is
    /// already authorized.
    /// </summary>
    public int ConsumeFromIncluded(int amount)
    {
        if (amount <= 0) return 0;
        // Clamped at zero so a pool that is already over-consumed yields 0 rather than a negative
        // take.
        var available = Math.Max(0, IncludedCredits - ConsumedCredits);
        var taken = Math.Min(amount, available);
        ConsumedCredits += taken;
        return taken;
    }

    /// <summary>Consumes from the rollover (unused-last-month) pool. See <see cref="ConsumeFromIncluded"/>.</summary>
    public int ConsumeFromRollover(int amount)
    {
        if (amount <= 0) return 0;
        var available = Math.Max(0, RolledOverCredits - ConsumedRolloverCredits);
        var taken = Math.Min(amount, available);
        ConsumedRolloverCredits += taken;
        return taken;
    }

    /// <summary>Consumes from the purchased top-up pool. See <see cref="ConsumeFromIncluded"/>.</summary>
    public int ConsumeFromTopUp(int amount)
    {
        if (amount <= 0) return 0;
        var available = Math.Max(0, PurchasedTopUpCredits - ConsumedTopUpCredits);
        var taken = Math.Min(amount, available);
        ConsumedTopUpCredits += taken;
        return taken;
    }

    /// <summary>
    /// Accumulates pure overage credits — usage beyond every paid pool, billed past
    /// allowance via the Stripe metered-overage line item.
    /// </summary>
    public void AddOverage(int amount)
    {
        if (amount <= 0) return;
        OverageCredits += amount;
    }
}
