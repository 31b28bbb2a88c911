/*
 * Reports current usage against a maximum, whether it is exceeded, and an optional required tier.
 */
namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record LimitCheckResult(bool IsOverLimit, int CurrentUsage, int MaxAllowed, string? RequiredTier = null);
