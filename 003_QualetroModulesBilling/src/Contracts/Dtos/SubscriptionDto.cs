using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Contracts.Dtos;

/// <summary>
/// Primary session/UI subscription payload. Exposes effective tier, pending change info, trial state
/// and billing cadence so the frontend can render accurate upgrade / downgrade UX without extra calls.
/// </summary>
public record SubscriptionDto(
    PlanTier PlanTier,
    SubscriptionStatus Status,
    string StripeCustomerId,
    BillingInterval? BillingInterval = null,
    DateTime? CurrentPeriodEnd = null,
    int SeatCount = 1,
    bool CancelAtPeriodEnd = false,
    DateTime? CurrentPeriodStart = null,
    long? NextInvoiceAmount = null,
    DateTime? GracePeriodEndsAt = null,
    TrialDto? ActiveTrial = null,
    TrialDto? ExpiredTrial = null,
    bool HasUsedTrial = false,
    PlanTier? PendingPlanTier = null,
    BillingInterval? PendingBillingInterval = null,
    int? PendingSeatCount = null,
    DateTime? PendingChangeEffectiveAt = null,
    PlanTier EffectiveTier = PlanTier.Free,
    int ActivatedMemberCount = 0);
