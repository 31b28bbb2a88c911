/*
 * Billing contract for reading an organization's subscription, plan, trial and limit status and
 * for checking limits and feature flags.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Contracts;

public interface IBillingModule
{
    Task<SubscriptionDto?> GetSubscriptionAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no result; the caller passes the count it already has for the given limitType.
    /// </summary>
    Task CheckLimitAsync(long organizationId, string limitType, int currentCount, CancellationToken cancellationToken = default);
    Task CheckFeatureAsync(long organizationId, string featureFlag, CancellationToken cancellationToken = default);
    Task<PlanDto> GetCurrentPlanAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same arguments as CheckLimitAsync but returns a LimitCheckResult instead of
    /// nothing.
    /// </summary>
    Task<LimitCheckResult> GetLimitStatusAsync(long organizationId, string limitType, int currentCount, CancellationToken cancellationToken = default);
    Task<TrialDto?> GetActiveTrialAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<bool> HasUsedTrialAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<PlanDto> GetEffectiveTierAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The only synchronous member; it maps a tier to its plan without an organization id or
    /// cancellation token.
    /// </summary>
    PlanDto GetPlanForTier(PlanTier tier);
}
