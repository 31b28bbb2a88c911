using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Documentation.Application.Commands.TriggerPortalBuild;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Default implementation of
/// <see cref="IBrandingReconciler"/>. Reconciles the
/// <c>HideQualetroBranding</c> preference against a new
/// tier's capabilities and (when things actually changed)
/// triggers a re-build of every live portal so the on-disk
/// output's embedded theme flag matches.
/// </summary>
public sealed class BrandingReconciler : IBrandingReconciler
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBillingModule _billing;
    private readonly IRequestHandler<
        TriggerPortalBuildCommand,
        TriggerPortalBuildResult> _triggerBuild;
    private readonly ILogger<BrandingReconciler> _logger;

    public BrandingReconciler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBillingModule billing,
        IRequestHandler<
            TriggerPortalBuildCommand,
            TriggerPortalBuildResult> triggerBuild,
        ILogger<BrandingReconciler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _billing = billing;
        _triggerBuild = triggerBuild;
        _logger = logger;
    }

    /// <summary>
    /// Each step that finds nothing to do returns or skips that portal, so repeated calls with the
    /// same tier are harmless.
    /// </summary>
    public async Task ReconcileAsync(
        long organizationId,
        PlanTier newTier,
        string reason,
        CancellationToken ct = default)
    {
        // Fast path: tier allows removal — nothing to clear.
        var newPlan = _billing.GetPlanForTier(newTier);
        // The tier still permits hiding branding, so the stored preference stays valid.
        if (newPlan.Limits.HasRemoveBranding)
            return;

        // Load every doc with the flag set in this org.
        var docs = await _dbContext.Documentations
            .Where(d =>
                d.OrganizationId == organizationId &&
                !d.IsDeleted &&
                d.HideQualetroBranding)
            .ToListAsync(ct);

        // With no flagged docs there is nothing to save and no portal to rebuild.
        if (docs.Count == 0)
            return;

        foreach (var doc in docs)
            doc.ClearHideQualetroBranding();

        // Saved before any build is triggered, so the builds below read the cleared flag rather
        // than the old one.
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Cleared HideQualetroBranding on {Count} documentation(s) for org {OrgId} (tier={Tier}, reason={Reason})",
            docs.Count, organizationId, newTier, reason);

        // Re-trigger a build for each portal — the rendered
        // site has already baked in the old theme, and downgrade
        // means it must be re-emitted with branding back on.
        foreach (var doc in docs)
        {
            // Only portals that are enabled and have been deployed at least once carry baked-in
            // output that needs re-emitting.
            if (!doc.PortalEnabled) continue;
            var existing = await _dbContext.PortalDeployments
                .AnyAsync(p => p.DocumentationId == doc.Id, ct);
            if (!existing) continue;

            // Re-publish using the latest published doc version.
            // If there is no published version yet, there's
            // nothing to rebrand — defer to the next publish.
            var liveVersionPublicId = await _dbContext.DocVersions
                .Where(v =>
                    v.DocumentationId == doc.Id &&
                    !v.IsDeleted &&
                    v.Status == Domain.Enums.DocVersionStatus.Published &&
                    v.Visibility == Qualetro.Shared.Enums.DocVisibility.Public)
                .OrderByDescending(v => v.VersionNumber)
                .Select(v => (System.Guid?)v.PublicId)
                .FirstOrDefaultAsync(ct);
            // The highest VersionNumber among published, live, non-deleted versions is the one
            // rebuilt; a doc with none is left for its next publish.
            if (liveVersionPublicId is null) continue;

            var projectPublicId = await _projectsDbContext.Projects
                .Where(p => p.Id == doc.ProjectId && !p.IsDeleted)
                .Select(p => (System.Guid?)p.PublicId)
                .FirstOrDefaultAsync(ct);
            // A deleted or missing project leaves no target to build under, so the portal is
            // skipped.
            if (projectPublicId is null) continue;

            // A failure here is only logged, so one broken portal never blocks the rebuilds of the
            // rest; the flag change is already saved.
            try
            {
                // The build handler runs outside a request, so the tenant is stamped explicitly
                // for the duration of the call.
                using (TenantStampContext.For(organizationId))
                {
                    await _triggerBuild.Handle(
                        new TriggerPortalBuildCommand(
                            projectPublicId.Value,
                            doc.PublicId,
                            liveVersionPublicId.Value,
                            // No user triggers a reconciliation build; 0 stands for the system.
                            TriggeredByUserId: 0),
                        ct);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to trigger re-branding portal build for documentation {DocId} (org {OrgId})",
                    doc.PublicId, organizationId);
            }
        }
    }
}
