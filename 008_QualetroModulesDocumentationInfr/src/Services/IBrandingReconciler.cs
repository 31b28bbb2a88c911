using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Auto-corrects plan-feature leftovers when a workspace's plan tier changes.
///
/// Today this just demotes a Custom/WhiteLabel workspace back to Default (and ensures HideBranding
/// is on) when its tier falls below Custom. The customer never has to manually disable
/// BrandLogoKey / BrandFaviconKey or un-DIY their header/footer/sidebar take-action config.
///
/// When the tier rises (e.g. Default → Custom), nothing is auto-enabled — the customer keeps
/// Default until they explicitly switch. Rising is intentional.
///
/// Called after every commit path that mutates OrganizationSubscription.PlanTier:
/// Stripe checkout completion, customer-portal subscription.updated, downgrade, admin force-change.
///
/// Plus/Pro/Enterprise (and Custom/WhiteLabel) are power tiers that strictly include Custom; the
/// reconciler treats every below-Custom result as "disable" and every at-or-above-Custom result as
/// "leave alone".
/// </summary>
public interface IBrandingReconciler
{
    /// <summary>
    /// Reconciles branding state for the given workspace given its NEW tier (the tier the caller
    /// is about to commit, not the previous tier). Idempotent — calling it multiple times is safe.
    /// </summary>
    Task ReconcileAsync(
        long organizationId,
        PlanTier newTier,
        string reason,
        CancellationToken ct = default);
}
