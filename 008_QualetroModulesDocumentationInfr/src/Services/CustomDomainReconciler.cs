/*
 * Clears custom-domain bindings from an organization's portal documentations when a plan change
 * leaves it with no custom-domain slots. ReconcileAsync loads every non-deleted, portal-enabled
 * documentation whose domain status holds a slot. For each one with a hostname, it asks the
 * provisioning service to unregister the domain, removes the binding on the entity, publishes a
 * removal event and logs. A provisioning failure is logged and does not stop the row from being
 * cleared. All entity changes are saved in one SaveChangesAsync after the loop, so the events are
 * published before the cleared rows are committed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Documentation.Application.Events.PortalDomain;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Default implementation of
/// <see cref="ICustomDomainReconciler"/>. Iterates every
/// documentation in the organization that currently holds a
/// hostname and discards the binding when the new plan tier
/// doesn't carry the feature.
/// </summary>
public sealed class CustomDomainReconciler : ICustomDomainReconciler
{
    /// <summary>
    /// Statuses that count as holding a domain slot; documentations in any other status are left
    /// untouched by the reconciliation.
    /// </summary>
    private static readonly CustomDomainStatus[] SlotHoldingStatuses =
    {
        CustomDomainStatus.PendingVerification,
        CustomDomainStatus.ProvisioningSsl,
        CustomDomainStatus.Verified,
        CustomDomainStatus.Active,
        CustomDomainStatus.Suspended
    };

    private readonly DocumentationDbContext _dbContext;
    private readonly IBillingModule _billing;
    private readonly IDomainProvisioningService _provisioning;
    private readonly IPublisher _publisher;
    private readonly ILogger<CustomDomainReconciler> _logger;

    public CustomDomainReconciler(
        DocumentationDbContext dbContext,
        IBillingModule billing,
        IDomainProvisioningService provisioning,
        IPublisher publisher,
        ILogger<CustomDomainReconciler> logger)
    {
        _dbContext = dbContext;
        _billing = billing;
        _provisioning = provisioning;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task ReconcileAsync(
        long organizationId,
        PlanTier newTier,
        string reason,
        CancellationToken ct = default)
    {
        var newPlan = _billing.GetPlanForTier(newTier);
        // Fast path: nothing to clear when the new plan still
        // grants the feature. The org-wide query below would
        // simply re-find zero rows; skipping avoids the round-trip.
        if (newPlan.Limits.MaxCustomDomains >= 1)
            return;

        // There are zero slots under the new plan, so any
        // slot-holder is a violation to clear.
        var hostPortalDocs = await _dbContext.Documentations
            .Where(d =>
                d.OrganizationId == organizationId &&
                !d.IsDeleted &&
                d.PortalEnabled &&
                SlotHoldingStatuses.Contains(d.CustomDomainStatus))
            .ToListAsync(ct);

        foreach (var doc in hostPortalDocs)
        {
            var hostname = doc.CustomDomain;
            // A slot-holding row with a blank hostname is skipped entirely: nothing is
            // unregistered and its status stays as it is.
            if (string.IsNullOrWhiteSpace(hostname)) continue;

            try
            {
                await _provisioning.RemoveCustomDomainAsync(hostname, doc.PublicId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "CDN unregister failed during tier-downgrade reconciliation for documentation {DocId} (org {OrgId}) — DB row will still be cleared.",
                    doc.PublicId, organizationId);
            }

            // Runs whether or not the unregister call above succeeded, so a failed CDN call can
            // leave the hostname registered there while the row is cleared.
            doc.RemoveCustomDomain();

            // Uses the hostname read before RemoveCustomDomain; the event also carries the new
            // plan's tier and the caller's reason text.
            await _publisher.Publish(
                new PortalCustomDomainRemovedEvent(
                    DocumentationId: doc.PublicId,
                    OrganizationId: organizationId,
                    Hostname: hostname,
                    Reason: $"Plan downgraded — custom domains removed under {newPlan.Tier} ({reason})."),
                ct);

            _logger.LogInformation(
                "Cleared custom domain {Hostname} for documentation {DocId} (org {OrgId}, tier={Tier}, reason={Reason})",
                hostname, doc.PublicId, organizationId, newTier, reason);
        }

        // One save covers every cleared row; if anything in the loop throws before this line, none
        // of the clears are saved.
        await _dbContext.SaveChangesAsync(ct);
    }
}
