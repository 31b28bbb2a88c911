/*
 * Runs as a Hangfire job that publishes spec versions whose scheduled time has arrived.
 * ExecuteAsync loads the pending schedules that are due and hands each one in turn to
 * ProcessScheduledPublishAsync, which checks the version, its specification and its non-deleted
 * project, then either promotes the version to a target environment or freezes it. The outcome is
 * recorded on the schedule as executed, failed or cancelled and saved through ApiDesignDbContext,
 * while project and environment data are only read, untracked, from ProjectsDbContext. A failure
 * in one schedule is caught and recorded on that schedule, so the loop goes on to the next one.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Hangfire retries the whole job up to two more times when ExecuteAsync throws; because
/// ProcessScheduledPublishAsync catches its own exceptions, a retry mostly comes from failures
/// outside it, such as the query for due schedules.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class ScheduledPublishJob
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Only read with AsNoTracking here, so nothing changes through this context; every
    /// SaveChangesAsync in this class goes to _dbContext.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ISpecFreezeService _freezeService;
    private readonly ISpecPromotionService _promotionService;
    private readonly ILogger<ScheduledPublishJob> _logger;

    public ScheduledPublishJob(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ISpecFreezeService freezeService,
        ISpecPromotionService promotionService,
        ILogger<ScheduledPublishJob> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _freezeService = freezeService;
        _promotionService = promotionService;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting scheduled publish job");

        // A schedule is due when it is still Pending and ScheduledFor is at or before the current
        // UTC time. For example, one set five minutes in the past is picked up, while one set a
        // minute ahead waits for a later run.
        var dueScheduledPublishes = await _dbContext.ScheduledPublishes
            .Where(s => s.Status == ScheduledPublishStatus.Pending && s.ScheduledFor <= DateTime.UtcNow)
            .ToListAsync(cancellationToken);

        // With nothing due the job ends quietly, before the count is logged.
        if (dueScheduledPublishes.Count == 0)
        {
            return;
        }

        _logger.LogInformation("Found {Count} scheduled publish(es) due for processing", dueScheduledPublishes.Count);

        foreach (var scheduledPublish in dueScheduledPublishes)
        {
            // The catch block in ProcessScheduledPublishAsync clears the change tracker, which
            // detaches the schedules still waiting in this list. Re-attaching them keeps
            // MarkExecuted, MarkFailed and Cancel on later items visible to SaveChangesAsync.
            if (_dbContext.Entry(scheduledPublish).State == EntityState.Detached)
            {
                _dbContext.ScheduledPublishes.Attach(scheduledPublish);
            }

            await ProcessScheduledPublishAsync(scheduledPublish, cancellationToken);
        }
    }

    private async Task ProcessScheduledPublishAsync(ScheduledPublish scheduledPublish, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Processing scheduled publish {ScheduledPublishId} for version {VersionId}.",
            scheduledPublish.PublicId,
            scheduledPublish.SpecVersionId);

        try
        {
            // Fetch the version
            var version = await _dbContext.SpecVersions
                .FirstOrDefaultAsync(v => v.Id == scheduledPublish.SpecVersionId, cancellationToken);

            // Each early exit below saves its new status right away, so a schedule with a missing
            // version, specification or project is not picked up again as Pending.
            if (version == null)
            {
                _logger.LogWarning(
                    "Version {VersionId} not found for scheduled publish {ScheduledPublishId}. Marking as failed.",
                    scheduledPublish.SpecVersionId,
                    scheduledPublish.PublicId);

                scheduledPublish.MarkFailed("Version not found.");
                await _dbContext.SaveChangesAsync(cancellationToken);
                return;
            }

            // Check that the version is still in Draft or Approved state
            if (version.Status != VersionStatus.Draft && version.Status != VersionStatus.Review)
            {
                // Only Draft and Review versions go on to publish. A version in any other status
                // cancels the schedule rather than failing it.
                _logger.LogWarning(
                    "Version {VersionId} is no longer in a publishable state (Status: {Status}). Cancelling scheduled publish.",
                    version.PublicId,
                    version.Status);

                scheduledPublish.Cancel(null);
                await _dbContext.SaveChangesAsync(cancellationToken);
                return;
            }

            // Fetch the spec to get its public ID for freeze operations
            var spec = await _dbContext.ApiSpecifications
                .FirstOrDefaultAsync(s => s.Id == version.ApiSpecificationId, cancellationToken);

            if (spec == null)
            {
                _logger.LogWarning(
                    "Specification not found for version {VersionId}. Marking as failed.",
                    version.PublicId);

                scheduledPublish.MarkFailed("Specification not found.");
                await _dbContext.SaveChangesAsync(cancellationToken);
                return;
            }

            // Fetch the project to get organization ID
            var project = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == spec.ProjectId && !p.IsDeleted)
                .Select(p => new { p.Id, p.PublicId, p.OrganizationId })
                .FirstOrDefaultAsync(cancellationToken);

            if (project == null)
            {
                _logger.LogWarning(
                    "Project not found for spec {SpecId}. Marking scheduled publish as failed.",
                    spec.Id);

                scheduledPublish.MarkFailed("Project not found.");
                await _dbContext.SaveChangesAsync(cancellationToken);
                return;
            }

            // Apply release notes if set
            if (!string.IsNullOrWhiteSpace(scheduledPublish.ReleaseNotes))
            {
                // The version is tracked, so these notes are stored by the next SaveChangesAsync.
                // If a later step throws, ChangeTracker.Clear in the catch block drops them.
                version.UpdateReleaseNotes(scheduledPublish.ReleaseNotes);
            }

            // Determine publish target: branch promotion or freeze
            if (scheduledPublish.TargetEnvironmentId.HasValue)
            {
                // Branch promotion
                var targetEnvironmentId = scheduledPublish.TargetEnvironmentId.GetValueOrDefault();
                // The cast to Guid? makes FirstOrDefaultAsync return null for a missing
                // environment instead of an empty Guid, which the null check below relies on.
                var targetEnvironmentPublicId = await _projectsDbContext.Environments
                    .AsNoTracking()
                    .Where(e => e.Id == targetEnvironmentId)
                    .Select(e => (Guid?)e.PublicId)
                    .FirstOrDefaultAsync(cancellationToken);

                if (targetEnvironmentPublicId == null)
                {
                    _logger.LogWarning(
                        "Target environment {EnvironmentId} not found for scheduled publish {ScheduledPublishId}. Marking as failed.",
                        targetEnvironmentId,
                        scheduledPublish.PublicId);

                    scheduledPublish.MarkFailed("Target environment not found.");
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    return;
                }

                // The impact gate and the freeze-permission check are both turned off for
                // promotions triggered by a schedule.
                var promotionResult = await _promotionService.PromoteAsync(new SpecPromotionRequest(
                    project.OrganizationId,
                    project.PublicId,
                    spec.PublicId,
                    version.PublicId,
                    targetEnvironmentPublicId.Value,
                    PinSource.Manual,
                    scheduledPublish.CreatedBy,
                    scheduledPublish.PublishTarget,
                    ImpactAcknowledged: true,
                    EnforceFreezePermission: false), cancellationToken);

                _ = promotionResult;

                // The schedule is marked executed only after PromoteAsync returns. An exception
                // from the promotion skips this step and reaches the catch block.
                scheduledPublish.MarkExecuted();
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            else
            {
                // Freeze
                _ = await _freezeService.FreezeAsync(
                    spec,
                    version,
                    project.Id,
                    project.PublicId,
                    project.OrganizationId,
                    scheduledPublish.PublishTarget,
                    scheduledPublish.CreatedBy,
                    impactAcknowledged: true,
                    cancellationToken);

                // The executed status is saved before the side effects run, so the freeze result
                // is stored first. An exception from RunPostFreezeSideEffectsAsync still reaches
                // the catch block, which reloads the record and calls MarkFailed on it.
                scheduledPublish.MarkExecuted();
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Unlike FreezeAsync, this call takes the project's public id before its internal
                // id.
                await _freezeService.RunPostFreezeSideEffectsAsync(
                    spec,
                    version,
                    project.PublicId,
                    project.Id,
                    project.OrganizationId,
                    scheduledPublish.PublishTarget,
                    scheduledPublish.CreatedBy,
                    cancellationToken);
            }

            _logger.LogInformation(
                "Successfully executed scheduled publish {ScheduledPublishId} for version {VersionId}.",
                scheduledPublish.PublicId,
                version.PublicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to execute scheduled publish {ScheduledPublishId}.",
                scheduledPublish.PublicId);

            try
            {
                // Clearing the tracker drops every unsaved change from the failed attempt, such as
                // updated release notes or status changes. The schedule is then reloaded fresh, so
                // only the failure is written.
                _dbContext.ChangeTracker.Clear();
                var failedScheduledPublish = await _dbContext.ScheduledPublishes
                    .FirstOrDefaultAsync(s => s.Id == scheduledPublish.Id, cancellationToken);

                if (failedScheduledPublish is not null)
                {
                    // The exception message becomes the stored failure reason.
                    failedScheduledPublish.MarkFailed(ex.Message);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
            }
            catch (Exception saveEx)
            {
                // A failure while recording the failure is only logged, so one bad schedule does
                // not stop the loop in ExecuteAsync.
                _logger.LogError(
                    saveEx,
                    "Failed to save failure status for scheduled publish {ScheduledPublishId}.",
                    scheduledPublish.PublicId);
            }
        }
    }
}
