/*
 * Handles subscription cancellation by reconciling the organization's portal branding as the Free
 * plan tier. Any failure is logged and swallowed, so an exception never reaches the code that
 * published the notification.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Events;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Billing.Domain.Enums;
using MediatR;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Reconciles portal branding when a subscription is canceled.
/// </summary>
public sealed class ReconcileBrandingOnSubscriptionCanceledHandler : INotificationHandler<SubscriptionCanceledEvent>
{
    private readonly IBrandingReconciler _reconciler;
    private readonly ILogger<ReconcileBrandingOnSubscriptionCanceledHandler> _logger;

    public ReconcileBrandingOnSubscriptionCanceledHandler(IBrandingReconciler reconciler, ILogger<ReconcileBrandingOnSubscriptionCanceledHandler> logger)
    {
        _reconciler = reconciler; _logger = logger;
    }

    public async Task Handle(SubscriptionCanceledEvent notification, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation always maps to the Free tier, whatever tier the organization had
            // before, and the reason string tags the reconciliation.
            await _reconciler.ReconcileAsync(
                notification.OrganizationId,
                PlanTier.Free,
                reason: "subscription_canceled",
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is logged with the organization id and then dropped, so the
            // cancellation event is not reprocessed by this handler.
            _logger.LogError(ex,
                "Failed to reconcile portal branding after subscription cancellation for org {OrgId}",
                notification.OrganizationId);
        }
    }
}
