// Stand-in for the billing module (Billing.Infrastructure with Stripe has no part here). It answers
// unpaid: no organization has a subscription or a trial, so every one is on the Free plan, and the
// limit and feature checks are made against the Free plan's own PlanLimits, throwing the
// PaymentRequiredException that callers expect (LIMIT_EXCEEDED / FEATURE_NOT_AVAILABLE). Only a
// test's own call in process (PutOnPaidPlan) moves an organization to another plan.
using System.Collections.Concurrent;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Billing.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Stubs.Billing;

/// <summary>Billing facade of an unpaid installation: every organization is on the Free tier.</summary>
public class UnpaidBillingModule : IBillingModule
{
    private static readonly PlanDto FreePlan = new(PlanTier.Free, PlanLimits.Free);
    private readonly ConcurrentDictionary<long, PlanTier> _paidPlans = new();

    /// <summary>
    /// For a test's own call in the test process: puts the organization on <paramref name="tier"/>.
    /// Nothing in the program calls it; no setting, variable, file or request reaches it.
    /// </summary>
    public void PutOnPaidPlan(long organizationId, PlanTier tier) => _paidPlans[organizationId] = tier;

    private PlanDto PlanOf(long organizationId) =>
        _paidPlans.TryGetValue(organizationId, out var tier) ? GetPlanForTier(tier) : FreePlan;

    public Task<SubscriptionDto?> GetSubscriptionAsync(long organizationId, CancellationToken cancellationToken = default) =>
        Task.FromResult<SubscriptionDto?>(null);

    public Task CheckLimitAsync(long organizationId, string limitType, int currentCount, CancellationToken cancellationToken = default)
    {
        var status = LimitStatus(PlanOf(organizationId).Limits, limitType, currentCount);
        if (status.IsOverLimit)
            throw PaymentRequiredException.ForLimit(limitType, currentCount, status.MaxAllowed, status.RequiredTier ?? PlanTier.Enterprise.ToString());
        return Task.CompletedTask;
    }

    public Task CheckFeatureAsync(long organizationId, string featureFlag, CancellationToken cancellationToken = default)
    {
        if (!FeatureFlag.IsFeatureEnabled(PlanOf(organizationId).Limits, featureFlag))
        {
            // The lowest tier that has the feature (flags only ever switch on going up).
            var tier = Enum.GetValues<PlanTier>().FirstOrDefault(t => FeatureFlag.IsFeatureEnabled(PlanLimits.ForTier(t), featureFlag));
            throw PaymentRequiredException.ForFeature(featureFlag, tier.ToString());
        }
        return Task.CompletedTask;
    }

    public Task<PlanDto> GetCurrentPlanAsync(long organizationId, CancellationToken cancellationToken = default) =>
        Task.FromResult(PlanOf(organizationId));

    public Task<LimitCheckResult> GetLimitStatusAsync(long organizationId, string limitType, int currentCount, CancellationToken cancellationToken = default) =>
        Task.FromResult(LimitStatus(PlanOf(organizationId).Limits, limitType, currentCount));

    public Task<TrialDto?> GetActiveTrialAsync(long organizationId, CancellationToken cancellationToken = default) =>
        Task.FromResult<TrialDto?>(null);

    public Task<bool> HasUsedTrialAsync(long organizationId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<PlanDto> GetEffectiveTierAsync(long organizationId, CancellationToken cancellationToken = default) =>
        Task.FromResult(PlanOf(organizationId));

    public PlanDto GetPlanForTier(PlanTier tier) => new(tier, PlanLimits.ForTier(tier));

    /// <summary>
    /// The count is taken before the new item is added, so the plan's limit is reached when the count
    /// equals it; the required tier is the lowest one whose limit is above the count.
    /// </summary>
    private static LimitCheckResult LimitStatus(PlanLimits limits, string limitType, int currentCount)
    {
        var max = LimitType.GetMaxForType(limits, limitType);
        if (currentCount < max)
            return new LimitCheckResult(false, currentCount, max);
        var required = Enum.GetValues<PlanTier>()
            .Where(t => LimitType.GetMaxForType(PlanLimits.ForTier(t), limitType) > currentCount)
            .Select(t => (PlanTier?)t)
            .FirstOrDefault();
        return new LimitCheckResult(true, currentCount, max, required?.ToString());
    }
}
