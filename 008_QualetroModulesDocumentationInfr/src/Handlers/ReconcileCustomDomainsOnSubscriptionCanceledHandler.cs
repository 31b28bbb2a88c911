/*
 * Reacts to a subscription cancellation by asking the custom domain reconciler to bring the
 * organization's custom domains in line with the Free plan tier. The run is tagged with the reason
 * "subscription_canceled".
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Shared.Events;
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;
public sealed class ReconcileCustomDomainsOnSubscriptionCanceledHandler : INotificationHandler<SubscriptionCanceledEvent>
{
    private readonly ICustomDomainReconciler _reconciler;
    private readonly ILogger<ReconcileCustomDomainsOnSubscriptionCanceledHandler> _logger;
    public ReconcileCustomDomainsOnSubscriptionCanceledHandler(ICustomDomainReconciler reconciler, ILogger<ReconcileCustomDomainsOnSubscriptionCanceledHandler> logger)
     => (_reconciler, _logger) = (reconciler, logger);
    public async Task Handle(SubscriptionCanceledEvent notification, CancellationToken cancellationToken)
    {
        // Any exception, including cancellation, is logged with the organization id and swallowed,
        // so a failed reconciliation never propagates out of this notification handler.
        try
        {
            await _reconciler.ReconcileAsync(notification.OrganizationId, PlanTier.Free, "subscription_canceled", cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to reconcile custom domains after subscription cancellation for org {OrgId}",
                notification.OrganizationId);
        }
    }
}
