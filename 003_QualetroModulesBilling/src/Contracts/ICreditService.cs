/*
 * Contract for checking, consuming and reading an organization's credit balance, plus per-feature
 * credit costs.
 */
namespace Qualetro.Modules.Billing.Contracts;

public interface ICreditService
{
    Task<CreditCheckResult> CheckCreditsAsync(long organizationId, int requiredCredits, CancellationToken cancellationToken = default);
    /// <summary>
    /// Also takes the user and feature id; the AI usage log public id is optional and defaults to
    /// null.
    /// </summary>
    Task<CreditConsumeResult> ConsumeCreditsAsync(long organizationId, long userId, string featureId,
        int credits, Guid? aiUsageLogPublicId = null, CancellationToken cancellationToken = default);
    Task<CreditBalanceDto> GetBalanceAsync(long organizationId, CancellationToken cancellationToken = default);
    int GetFeatureCost(string featureId);
}
