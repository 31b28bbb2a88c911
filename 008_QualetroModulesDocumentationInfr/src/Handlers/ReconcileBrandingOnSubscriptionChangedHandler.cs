/*
 * Reconciles an organization's portal branding when its subscription plan tier changes. Tiers
 * arrive as strings on the event, so the handler first ignores events where the tier did not
 * change. It then parses the new tier into PlanTier and calls the reconciler. An unparseable tier
 * and any reconciler failure are both logged and not rethrown, so the publisher never sees an
 * exception from this handler.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public sealed class ReconcileBrandingOnSubscriptionChangedHandler : INotificationHandler<SubscriptionChangedEvent>
{
    private readonly IBrandingReconciler _reconciler;
    private readonly ILogger<ReconcileBrandingOnSubscriptionChangedHandler> _logger;

    public ReconcileBrandingOnSubscriptionChangedHandler(
        IBrandingReconciler reconciler,
        ILogger<ReconcileBrandingOnSubscriptionChangedHandler> logger)
    {
        _reconciler = reconciler;
        _logger = logger;
    }

    public async Task Handle(SubscriptionChangedEvent notification, CancellationToken cancellationToken)
    {
        // The comparison is an ordinal string match, so "Free" to "Free" returns early while
        // "Free" to "free" goes on to parsing.
        if (notification.NewPlanTier == notification.OldPlanTier)
            return;

        // Enum.TryParse is case-sensitive in this overload and also accepts numeric strings, so a
        // tier string of another case fails here and is only logged.
        if (!Enum.TryParse<PlanTier>(notification.NewPlanTier, out var newTier))
        {
            _logger.LogError(
                "Cannot reconcile portal branding for org {OrgId}: unrecognized plan tier '{Tier}'",
                notification.OrganizationId, notification.NewPlanTier);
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
            // Both the old and new tier strings go into the log, because the reconciler's
            // exception alone does not show which transition failed.
            _logger.LogError(ex,
                "Failed to reconcile portal branding after subscription change for org {OrgId}: {OldTier} -> {NewTier}",
                notification.OrganizationId, notification.OldPlanTier, notification.NewPlanTier);
        }
    }
}
