/*
 * Runs when a subscription-canceled notification is published and asks the project lock service to
 * reconcile the organization's project locks against the Free tier, tagged with the reason
 * "subscription_canceled". Any exception from the service is caught and logged with the
 * organization id, and it is not rethrown to the publisher.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

/// <summary>
/// Reconciles project locks to the Free tier when an organization's subscription is canceled.
/// </summary>
public sealed class ReconcileProjectLocksOnSubscriptionCanceledHandler
    : INotificationHandler<SubscriptionCanceledEvent>
{
    private readonly IProjectLockService _lockService;
    private readonly ILogger<ReconcileProjectLocksOnSubscriptionCanceledHandler> _logger;

    public ReconcileProjectLocksOnSubscriptionCanceledHandler(
        IProjectLockService lockService,
        ILogger<ReconcileProjectLocksOnSubscriptionCanceledHandler> logger)
    {
        _lockService = lockService;
        _logger = logger;
    }

    public async Task Handle(SubscriptionCanceledEvent notification, CancellationToken cancellationToken)
    {
        try
        {
            // The target tier is fixed at Free, whatever plan the organization had before.
            await _lockService.ReconcileLocksForTierAsync(
                notification.OrganizationId,
                Billing.Domain.Enums.PlanTier.Free,
                reason: "subscription_canceled",
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The error is logged and the method returns normally, so the publisher sees no
            // failure.
            _logger.LogError(ex,
                "Failed to reconcile project locks after subscription cancellation for org {OrgId}",
                notification.OrganizationId);
        }
    }
}
