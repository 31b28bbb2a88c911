/*
 * Holds the local copy of a subscription's plan, billing interval, period, seat count and
 * cancellation flag, plus a queued mid-cycle change. Create always starts it as Active with
 * CancelAtPeriodEnd false. After that, each setter overwrites one field or pair and leaves the
 * others alone. The pending-change fields are written together by SchedulePendingChange and nulled
 * together by ClearPendingChange. HasPendingChange reads only StripeScheduleId, so those two
 * methods are what keep the block consistent.
 */
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Billing.Domain.Entities;

public class Subscription : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long BillingCustomerId { get; private set; }
    public string StripeSubscriptionId { get; private set; } = null!;
    public PlanTier PlanTier { get; private set; }
    public SubscriptionStatus Status { get; private set; }
    public BillingInterval BillingInterval { get; private set; }
    public DateTime CurrentPeriodStart { get; private set; }
    public DateTime CurrentPeriodEnd { get; private set; }
    public int SeatCount { get; private set; }
    public bool CancelAtPeriodEnd { get; private set; }
    public string? StripeLatestInvoiceId { get; private set; }

    // Pending-change mirror — populated by SchedulePendingChange when the user swaps
    // plan/interval/seat-count mid-cycle, cleared by ClearPendingChange. StripeScheduleId
    // being non-null is the canonical "this subscription has a queued change" check; the
    // companion fields have no standalone meaning.
    public string? StripeScheduleId { get; private set; }
    public PlanTier? PendingPlanTier { get; private set; }
    public BillingInterval? PendingBillingInterval { get; private set; }
    public int? PendingSeatCount { get; private set; }
    public DateTime? PendingChangeEffectiveAt { get; private set; }
    public PendingChangeOrigin? PendingChangeSource { get; private set; }

    public BillingCustomer BillingCustomer { get; private set; } = null!;

    private Subscription() { }

    public static Subscription Create(
        long billingCustomerId,
        string stripeSubscriptionId,
        PlanTier planTier,
        BillingInterval billingInterval,
        DateTime currentPeriodStart,
        DateTime currentPeriodEnd,
        int seatCount = 1,
        long organizationId = 0)
    {
        // When the caller omits them, OrganizationId is 0 and SeatCount is 1, and no pending
        // change exists until SchedulePendingChange runs.
        return new Subscription
        {
            OrganizationId = organizationId,
            BillingCustomerId = billingCustomerId,
            StripeSubscriptionId = stripeSubscriptionId,
            PlanTier = planTier,
            Status = SubscriptionStatus.Active,
            BillingInterval = billingInterval,
            CurrentPeriodStart = currentPeriodStart,
            CurrentPeriodEnd = currentPeriodEnd,
            SeatCount = seatCount,
            CancelAtPeriodEnd = false
        };
    }

    public void UpdatePeriod(DateTime periodStart, DateTime periodEnd)
    {
        CurrentPeriodStart = periodStart;
        CurrentPeriodEnd = periodEnd;
    }

    public void UpdateStatus(SubscriptionStatus status) => Status = status;

    /// <summary>
    /// Only tier and interval change here. SeatCount and any queued change are left as they were,
    /// so a stale pending change survives until ClearPendingChange is called.
    /// </summary>
    public void UpdatePlan(PlanTier planTier, BillingInterval billingInterval)
    {
        PlanTier = planTier;
        BillingInterval = billingInterval;
    }

    public void SetCancelAtPeriodEnd(bool cancelAtPeriodEnd) => CancelAtPeriodEnd = cancelAtPeriodEnd;

    public void UpdateSeatCount(int seatCount) => SeatCount = seatCount;

    public void UpdateLatestInvoice(string stripeInvoiceId) => StripeLatestInvoiceId = stripeInvoiceId;

    /// <summary>
    /// Replaces any change already queued, field by field, with no merge. The origin is Manual
    /// unless the caller says otherwise.
    /// </summary>
    public void SchedulePendingChange(
        string stripeScheduleId,
        PlanTier pendingPlanTier,
        BillingInterval pendingBillingInterval,
        int pendingSeatCount,
        DateTime effectiveAt,
        PendingChangeOrigin origin = PendingChangeOrigin.Manual)
    {
        StripeScheduleId = stripeScheduleId;
        PendingPlanTier = pendingPlanTier;
        PendingBillingInterval = pendingBillingInterval;
        PendingSeatCount = pendingSeatCount;
        PendingChangeEffectiveAt = effectiveAt;
        PendingChangeSource = origin;
    }

    /// <summary>
    /// Nulls all six fields at once, so no companion value outlives the schedule id that gives it
    /// meaning.
    /// </summary>
    public void ClearPendingChange()
    {
        StripeScheduleId = null;
        PendingPlanTier = null;
        PendingBillingInterval = null;
        PendingSeatCount = null;
        PendingChangeEffectiveAt = null;
        PendingChangeSource = null;
    }

    /// <summary>
    /// Because only the schedule id is checked, a subscription counts as having a queued change
    /// from the last SchedulePendingChange call until the next ClearPendingChange.
    /// </summary>
    public bool HasPendingChange() => StripeScheduleId is not null;
}
