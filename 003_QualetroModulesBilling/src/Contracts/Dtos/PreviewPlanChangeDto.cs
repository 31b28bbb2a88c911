/*
 * Holds a plan change preview: the amount due now, tax, currency, whether the change is immediate,
 * an optional effective time, seat count and the new tier and interval.
 */
using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record PreviewPlanChangeDto(
    long AmountDueNow,
    long TaxAmount,
    string Currency,
    bool IsImmediate,
    DateTime? EffectiveAt,
    int SeatCount,
    PlanTier NewPlanTier,
    BillingInterval NewBillingInterval
);
