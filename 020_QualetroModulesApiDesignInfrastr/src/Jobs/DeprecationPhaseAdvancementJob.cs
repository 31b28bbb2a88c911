/*
 * Moves deprecation plans forward through Announced, GracePeriod, SunsetPhase and retirement, at
 * most one step per plan per run. ExecuteAsync loads the plans still in an active phase and
 * fetches their organizations' policies in one query. It then passes each plan to
 * TryAdvancePlanAsync. That method resolves the targeted spec, checks the timing and, before the
 * two later transitions, asks the service catalog for dependents. Each transition changes the
 * tracked plan, publishes a lifecycle event and queues a notification row. Nothing is written
 * until the single save at the end of the run.
 */
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// With retries off, an exception that escapes ExecuteAsync, such as one from the initial queries
/// or the final save, fails the run without a rerun. Errors for a single plan are caught inside the
/// loop.
/// </summary>
[AutomaticRetry(Attempts = 0)]
public sealed class DeprecationPhaseAdvancementJob
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly IServiceCatalogModule _serviceCatalog;
    private readonly ILogger<DeprecationPhaseAdvancementJob> _logger;

    public DeprecationPhaseAdvancementJob(
        ApiDesignDbContext dbContext,
        IPublisher publisher,
        IServiceCatalogModule serviceCatalog,
        ILogger<DeprecationPhaseAdvancementJob> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _serviceCatalog = serviceCatalog;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting deprecation phase advancement job");

        // Only plans in the three phases that can still advance are loaded, and they stay tracked
        // so the phase changes made later get saved.
        var activePlans = await _dbContext.DeprecationPlans
            .Where(d => d.Phase == DeprecationPhase.Announced
                     || d.Phase == DeprecationPhase.GracePeriod
                     || d.Phase == DeprecationPhase.SunsetPhase)
            .ToListAsync(cancellationToken);

        if (activePlans.Count == 0)
        {
            return;
        }

        // Policies come from one query keyed by organization id. Organizations without a policy
        // row are simply absent from the dictionary.
        var orgIds = activePlans.Select(p => p.OrganizationId).Distinct().ToList();
        var policies = await _dbContext.OrgDeprecationPolicies
            .AsNoTracking()
            .Where(p => orgIds.Contains(p.OrganizationId))
            .ToDictionaryAsync(p => p.OrganizationId, cancellationToken);

        // One timestamp is taken for the whole run, so every plan is compared against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        var advancedCount = 0;

        foreach (var plan in activePlans)
        {
            try
            {
                // Without a policy, the sunset phase starts 14 days before SunsetAt.
                var sunsetPhaseDays = policies.TryGetValue(plan.OrganizationId, out var policy)
                    ? policy.SunsetPhaseDays
                    : 14;

                var advanced = await TryAdvancePlanAsync(plan, now, sunsetPhaseDays, cancellationToken);
                if (advanced)
                {
                    advancedCount++;
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the loop moves on to the next plan.
                _logger.LogError(ex, "Error advancing deprecation plan {PlanId}", plan.Id);
            }
        }

        if (advancedCount > 0)
        {
            // One save commits the phase changes and notification rows of all plans that advanced.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Advanced {Count} deprecation plan(s)", advancedCount);
        }
    }

    /// <summary>
    /// Returns true only when the plan changed phase. Announced moves to GracePeriod on the first
    /// run that sees it. GracePeriod moves on once now reaches SunsetAt minus sunsetPhaseDays and
    /// no dependents exist. SunsetPhase retires at or after SunsetAt, only with AutoShutdown set
    /// and no dependents.
    /// </summary>
    private async Task<bool> TryAdvancePlanAsync(
        DeprecationPlan plan,
        DateTimeOffset now,
        int sunsetPhaseDays,
        CancellationToken ct)
    {
        // Resolved before the switch because every event carries the spec identity. The dependents
        // check also uses SpecId, which is 0 when the entity row was not found.
        var specInfo = await ResolveSpecInfoAsync(plan, ct);

        switch (plan.Phase)
        {
            case DeprecationPhase.Announced:
                plan.AdvanceToGracePeriod();
                await TryPublishEventAsync(
                    ApiDesignLifecycleEvent.DeprecationGracePeriodStarted(
                        plan.OrganizationId, plan.ProjectId, specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                        plan.EntityType, plan.SunsetAt), ct);
                LogNotification(plan, "phase_announced_to_grace");
                return true;

            case DeprecationPhase.GracePeriod:
                // Example: a SunsetAt on the 30th with 14 days gives a start on the 16th. Runs
                // before then leave the plan in GracePeriod.
                var sunsetPhaseStart = plan.SunsetAt.AddDays(-sunsetPhaseDays);
                if (now >= sunsetPhaseStart)
                {
                    // A blocked plan keeps its phase and is checked again on the next hourly run.
                    if (await HasActiveDependentsAsync(plan, specInfo, ct))
                    {
                        return false;
                    }

                    plan.AdvanceToSunsetPhase();
                    await TryPublishEventAsync(
                        ApiDesignLifecycleEvent.DeprecationSunsetImminent(
                            plan.OrganizationId, plan.ProjectId, specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                            plan.EntityType, plan.SunsetAt), ct);
                    LogNotification(plan, "phase_grace_to_sunset");
                    return true;
                }
                break;

            case DeprecationPhase.SunsetPhase:
                // Without AutoShutdown, the plan stays in SunsetPhase after SunsetAt, and this job
                // does not retire it.
                if (now >= plan.SunsetAt && plan.AutoShutdown)
                {
                    if (await HasActiveDependentsAsync(plan, specInfo, ct))
                    {
                        return false;
                    }

                    plan.Retire();
                    await TryPublishEventAsync(
                        ApiDesignLifecycleEvent.DeprecationRetired(
                            plan.OrganizationId, plan.ProjectId, specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                            plan.EntityType), ct);
                    LogNotification(plan, "phase_sunset_to_retired");
                    return true;
                }
                break;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the catalog reports at least one dependent, and in that case also
    /// publishes a blocked event. If the catalog call throws, the error is logged and false is
    /// returned, so the transition goes ahead.
    /// </summary>
    private async Task<bool> HasActiveDependentsAsync(DeprecationPlan plan, SpecInfo specInfo, CancellationToken ct)
    {
        try
        {
            var rdDependents = await _serviceCatalog.GetSpecDependentsAsync(specInfo.SpecId, ct);
            if (rdDependents.Count > 0)
            {
                _logger.LogWarning(
                    "Deprecation plan {PlanId} phase advancement blocked: {DependentCount} active dependent(s) for spec {SpecId}",
                    plan.Id, rdDependents.Count, specInfo.SpecId);
                await TryPublishEventAsync(
                    ApiDesignLifecycleEvent.DependencyPhaseBlocked(
                        plan.OrganizationId, plan.ProjectId, specInfo.SpecPublicId, specInfo.SpecName,
                        specInfo.VersionPublicId, plan.EntityType, rdDependents.Count), ct);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check active dependents for deprecation plan {PlanId}", plan.Id);
        }

        return false;
    }

    /// <summary>
    /// The notification is only added to the context. It reaches the database with the save at the
    /// end of ExecuteAsync, and only if some plan advanced.
    /// </summary>
    private void LogNotification(DeprecationPlan plan, string type)
    {
        var notification = DeprecationNotification.Create(plan.Id, type, plan.OrganizationId);
        _dbContext.DeprecationNotifications.Add(notification);
    }

    /// <summary>
    /// Publishing errors are logged and swallowed, so a failing handler does not undo a phase
    /// change already applied to the plan.
    /// </summary>
    private async Task TryPublishEventAsync(ApiDesignLifecycleEvent evt, CancellationToken ct)
    {
        try
        {
            await _publisher.Publish(evt, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish deprecation lifecycle event {EventType}", evt.LifecycleEventType);
        }
    }

    /// <summary>
    /// Holds the internal spec id for the catalog lookup, plus the public ids and name for events.
    /// VersionPublicId is null for endpoint plans.
    /// </summary>
    internal record SpecInfo(long SpecId, Guid SpecPublicId, string SpecName, Guid? VersionPublicId);

    /// <summary>
    /// EntityType "specVersion" selects the spec-version lookup, and any other value is treated as
    /// an endpoint id. When no row matches, a placeholder with SpecId 0 and the name "Unknown" is
    /// returned rather than null.
    /// </summary>
    private async Task<SpecInfo> ResolveSpecInfoAsync(DeprecationPlan plan, CancellationToken ct)
    {
        if (plan.EntityType == "specVersion")
        {
            return await _dbContext.SpecVersions
                .Where(v => v.Id == plan.EntityId)
                .Join(_dbContext.ApiSpecifications,
                    v => v.ApiSpecificationId,
                    s => s.Id,
                    (v, s) => new SpecInfo(s.Id, s.PublicId, s.Name, v.PublicId))
                .FirstOrDefaultAsync(ct)
                ?? new SpecInfo(0, Guid.Empty, "Unknown", null);
        }

        return await _dbContext.Endpoints
            .Where(e => e.Id == plan.EntityId)
            .Join(_dbContext.ApiSpecifications,
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => new SpecInfo(s.Id, s.PublicId, s.Name, (Guid?)null))
            .FirstOrDefaultAsync(ct)
            ?? new SpecInfo(0, Guid.Empty, "Unknown", null);
    }
}
