using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Auto-corrects PortalSettings.CustomDomain / IsCustomDomainEnabled when a workspace's plan tier
/// changes. Mirror of <see cref="IBrandingReconciler"/> for the domain-allowance column introduced
/// in migration AddDocumentationPortalSubscriptionPlans (PlanIncludesCustomDomains flag).
///
/// Today this clears CustomDomain and disables the toggle when the org's new tier no longer
/// includes custom domains — currently that's tier None (free-Solo legacy) or Default (the new
/// free-tier). Higher tiers (Plus, Pro, Enterprise, plus paid Custom→WhiteLabel transitions)
/// preserve the stored domain.
/// </summary>
public interface ICustomDomainReconciler
{
    /// <summary>
    /// newTier is the tier about to be committed; tiers without custom domains clear the stored
    /// domain and disable the toggle.
    /// </summary>
    Task ReconcileAsync(
        long organizationId,
        PlanTier newTier,
        string reason,
        CancellationToken ct = default);
}
