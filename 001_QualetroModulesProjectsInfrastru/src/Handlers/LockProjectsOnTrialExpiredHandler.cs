/*
 * Runs when a trial-expired notification is published and asks the project lock service to
 * reconcile that organization's project locks, tagging the call with the reason "trial_expired".
 * The whole call sits in a try block, so any failure is logged here and not rethrown to the
 * publisher.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Domain.Events;
using Qualetro.Modules.Projects.Infrastructure.Services;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

/// <summary>
/// Reconciles project locks to the organization's effective tier when a trial expires.
/// </summary>
public sealed class LockProjectsOnTrialExpiredHandler : INotificationHandler<TrialExpiredEvent>
{
    private readonly IProjectLockService _lockService;
    private readonly ILogger<LockProjectsOnTrialExpiredHandler> _logger;

    public LockProjectsOnTrialExpiredHandler(
        IProjectLockService lockService,
        ILogger<LockProjectsOnTrialExpiredHandler> logger)
    {
        _lockService = lockService;
        _logger = logger;
    }

    public async Task Handle(TrialExpiredEvent notification, CancellationToken cancellationToken)
    {
        try
        {
            // Only the organization id and reason are passed; unlike the subscription handlers, no
            // target tier is supplied here.
            await _lockService.ReconcileLocksToEffectiveTierAsync(
                notification.OrganizationId,
                reason: "trial_expired",
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to reconcile project locks after trial expiry for org {OrgId}",
                notification.OrganizationId);
        }
    }
}
