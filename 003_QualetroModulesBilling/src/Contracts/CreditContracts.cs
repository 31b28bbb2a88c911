using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Contracts;

/// <summary>Result of checking whether credits are available for an operation.</summary>
/// <param name="Allowed">True if the operation can proceed.</param>
/// <param name="IsWarning">True if the operation can proceed but credits are low.</param>
/// <param name="RemainingCredits">Credits remaining after the warning/block check (e.g. remaining before consuming).</param>
/// <param name="TotalCredits">Total credits available (monthly + rollover + top-up, or trial/lifetime top-up balance).</param>
/// <param name="BlockReason">Human-readable reason when <paramref name="Allowed"/> is false.</param>
public record CreditCheckResult(
    bool Allowed,
    bool IsWarning,
    int RemainingCredits,
    int TotalCredits,
    string? BlockReason = null);

/// <summary>Result of attempting to consume credits for an operation.</summary>
/// <param name="Success">True if the credits were deducted from a pool.</param>
/// <param name="Source">Which pool of credits was consumed.</param>
/// <param name="RemainingCredits">Credits remaining after this deduction.</param>
public record CreditConsumeResult(
    bool Success,
    CreditSource Source,
    int RemainingCredits);

/// <summary>
/// Full credit balance for a subject, suitable for display in the UI and CLI.
/// Credits are consumed first from the current monthly allocation, then from
/// rolled-over credits, then from top-up packs, then as overage.
/// </summary>
/// <param name="Included">Base monthly credits from the plan tier.</param>
/// <param name="Consumed">Credits used from the current monthly period.</param>
/// <param name="RolledOver">Unused monthly credits carried over from the previous period.</param>
/// <param name="ConsumedRollover">Credits already used from the rollover pool.</param>
/// <param name="TopUp">Total credits purchased via top-up packs (lifetime).</param>
/// <param name="ConsumedTopUp">Credits already used from the top-up pool.</param>
/// <param name="Overage">Credits consumed beyond all non-overage pools.</param>
/// <param name="Remaining">Total credits remaining across all pools.</param>
/// <param name="Total">Total credits available across all pools (monthly + rollover + top-up).</param>
/// <param name="ResetAt">UTC timestamp when the current monthly period resets.</param>
/// <param name="Tier">The current plan tier.</param>
/// <param name="OverageCapUsd">Maximum overage spend allowed per period (0 means no overage).</param>
/// <param name="OverageUsedUsd">Overage cost accrued so far this period in USD.</param>
/// <param name="TrialGrant">Non-expiring trial-only credit grant.</param>
/// <param name="ConsumedTrialGrant">Credits already consumed from the trial set-aside.</param>
/// <param name="LifetimeGrant">Non-expiring lifetime credit grant.</param>
/// <param name="ConsumedLifetimeGrant">Credits already consumed from the lifetime set-aside.</param>
public record CreditBalanceDto(
    int Included,
    int Consumed,
    int RolledOver,
    int ConsumedRollover,
    int TopUp,
    int ConsumedTopUp,
    int Overage,
    int Remaining,
    int Total,
    DateTime ResetAt,
    PlanTier Tier,
    decimal OverageCapUsd,
    decimal OverageUsedUsd,
    int TrialGrant,
    int ConsumedTrialGrant,
    int LifetimeGrant,
    int ConsumedLifetimeGrant);
