/*
 * Reacts to subscription change notifications by handing the organization and its new plan tier to
 * the custom domain reconciler. The tier arrives as a string and is parsed into the billing
 * PlanTier enum, and an unparsable tier is logged and skipped. Any exception from reconciliation
 * is logged with the old and new tiers and is not rethrown, so handling the notification itself
 * does not fail.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// On a plan tier change, reconciles the organization's custom domains against
/// the new tier. No-op when the tier is unchanged.
/// </summary>
public sealed class ReconcileCustomDomainsOnSubscriptionChangedHandler
    : INotificationHandler<SubscriptionChangedEvent>
{
    private readonly ICustomDomainReconciler _reconciler;
    private readonly ILogger<ReconcileCustomDomainsOnSubscriptionChangedHandler> _logger;

    public ReconcileCustomDomainsOnSubscriptionChangedHandler(
        ICustomDomainReconciler reconciler,
        ILogger<ReconcileCustomDomainsOnSubscriptionChangedHandler> logger)
    {
        _reconciler = reconciler;
        _logger = logger;
    }

    public async Task Handle(SubscriptionChangedEvent notification, CancellationToken cancellationToken)
    {
        // The raw tier strings are compared with ordinal equality before any parsing, so a
        // difference in case alone still counts as a change.
        if (notification.NewPlanTier == notification.OldPlanTier)
            return;

        // This TryParse overload is case-sensitive. It also accepts numeric strings, which parse
        // to that underlying enum value.
        if (!Enum.TryParse<Billing.Domain.Enums.PlanTier>(notification.NewPlanTier, out var newTier))
        {
            _logger.LogError(
                "Cannot reconcile custom domains for org {OrgId}: unrecognized plan tier '{Tier}'",
                notification.OrganizationId,
                notification.NewPlanTier);
            return;
        }

        try
        {
            await _reconciler.ReconcileAsync(
                notification.OrganizationId,
                newTier,
                reason: "subscription_changed",
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to reconcile custom domains after subscription change for org {OrgId}: {OldTier} -> {NewTier}",
                notification.OrganizationId,
                notification.OldPlanTier,
                notification.NewPlanTier);
            // Swallow — reconciliation failures must not break the billing update pipeline.
        }
    }
}
