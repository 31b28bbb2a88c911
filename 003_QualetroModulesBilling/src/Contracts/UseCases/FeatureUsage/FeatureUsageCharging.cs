namespace Qualetro.Modules.Billing.Contracts.UseCases.FeatureUsage;

/// <summary>
/// Charges one use of a priced feature: the cost is the feature's own price from
/// <see cref="ICreditService.GetFeatureCost"/>, consumed through <see cref="ICreditService.ConsumeCreditsAsync"/>.
/// </summary>
public static class FeatureUsageCharging
{
    public static Task<CreditConsumeResult> ConsumeFeatureUsageAsync(
        this ICreditService creditService, long organizationId, long userId, string featureId,
        Guid? aiUsageLogPublicId = null, CancellationToken cancellationToken = default)
        => creditService.ConsumeCreditsAsync(organizationId, userId, featureId,
            creditService.GetFeatureCost(featureId), aiUsageLogPublicId, cancellationToken);
}
