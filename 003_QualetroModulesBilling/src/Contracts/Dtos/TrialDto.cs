/*
 * Carries a trial's tier, status, start and expiry times, days remaining, and a nullable
 * conversion time.
 */
using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record TrialDto(
    Guid Id,
    PlanTier TrialTier,
    TrialStatus Status,
    DateTime StartsAt,
    DateTime ExpiresAt,
    int DaysRemaining,
    DateTime? ConvertedAt
);
