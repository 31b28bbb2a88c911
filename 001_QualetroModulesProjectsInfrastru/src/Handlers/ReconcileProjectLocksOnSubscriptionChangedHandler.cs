/*
 * Runs when a subscription-changed notification is published, turns the new plan tier from a
 * string into a PlanTier, and asks the project lock service to reconcile locks for that tier. Two
 * cases end early without calling the service: an unchanged tier, and a tier name that does not
 * parse. Service failures are logged with both the old and new tiers and are not rethrown.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

/// <summary>
/// Reconciles project locks when an organization's plan tier changes, via
/// <see cref="IProjectLockService.ReconcileLocksForTierAsync"/>.
/// </summary>
public sealed class ReconcileProjectLocksOnSubscriptionChangedHandler
    : INotificationHandler<SubscriptionChangedEvent>
{
    private readonly IProjectLockService _lockService;
    private readonly ILogger<ReconcileProjectLocksOnSubscriptionChangedHandler> _logger;

    public ReconcileProjectLocksOnSubscriptionChangedHandler(
        IProjectLockService lockService,
        ILogger<ReconcileProjectLocksOnSubscriptionChangedHandler> logger)
    {
        _lockService = lockService;
        _logger = logger;
    }

    public async Task Handle(SubscriptionChangedEvent notification, CancellationToken cancellationToken)
    {
        // This compares the raw strings, so a change from "Pro" to "Pro" returns here without
        // reconciling anything.
        if (notification.NewPlanTier == notification.OldPlanTier)
            return;

        // A name that does not parse is logged as an error and the method returns, with no
        // exception raised.
        if (!Enum.TryParse<PlanTier>(notification.NewPlanTier, out var newTier))
        {
            _logger.LogError(
                "Cannot reconcile project locks for org {OrgId}: unrecognized plan tier '{Tier}'",
                notification.OrganizationId, notification.NewPlanTier);
            return;
        }

        try
        {
            await _lockService.ReconcileLocksForTierAsync(
                notification.OrganizationId,
                newTier,
                reason: "subscription_changed",
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The old and new tier strings are logged with the error, so a failed transition such
            // as Free to Pro can be traced.
            _logger.LogError(ex,
                "Failed to reconcile project locks after subscription change for org {OrgId}: {OldTier} -> {NewTier}",
                notification.OrganizationId, notification.OldPlanTier, notification.NewPlanTier);
        }
    }
}
