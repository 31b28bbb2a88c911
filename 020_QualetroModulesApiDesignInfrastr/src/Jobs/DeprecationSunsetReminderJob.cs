/*
 * Sends reminders for deprecation plans as their sunset approaches. It loads plans in the
 * Announced, GracePeriod or SunsetPhase phases, their organizations' reminder policies and the
 * reminder notifications already recorded. For each reminder offset whose date has passed and that
 * has no recorded notification, it adds a notification row, counts dependents through the service
 * catalog and publishes a lifecycle event. New rows are written in one save at the end, after all
 * events have been published. A failure in one plan is logged and the loop moves on to the next
 * plan.
 */
using System.Text.Json;
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Hangfire recurring job that checks active deprecation policies and sends
/// sunset reminder notifications at configured intervals (e.g., 30, 14, 7, 1 days).
/// </summary>
[AutomaticRetry(Attempts = 1)]
public sealed class DeprecationSunsetReminderJob
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly IServiceCatalogModule _serviceCatalog;
    private readonly ILogger<DeprecationSunsetReminderJob> _logger;

    public DeprecationSunsetReminderJob(
        ApiDesignDbContext dbContext,
        IPublisher publisher,
        IServiceCatalogModule serviceCatalog,
        ILogger<DeprecationSunsetReminderJob> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _serviceCatalog = serviceCatalog;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting deprecation sunset reminder job");

        // Only these three phases count as active; the plans are only read, so change tracking is
        // off.
        var activePlans = await _dbContext.DeprecationPlans
            .AsNoTracking()
            .Where(d => d.Phase == Domain.Enums.DeprecationPhase.Announced
                     || d.Phase == Domain.Enums.DeprecationPhase.GracePeriod
                     || d.Phase == Domain.Enums.DeprecationPhase.SunsetPhase)
            .ToListAsync(cancellationToken);

        if (activePlans.Count == 0)
            return;

        var orgIds = activePlans.Select(p => p.OrganizationId).Distinct().ToList();
        var policies = await _dbContext.OrgDeprecationPolicies
            .AsNoTracking()
            .Where(p => orgIds.Contains(p.OrganizationId))
            .ToDictionaryAsync(p => p.OrganizationId, cancellationToken);

        var planIds = activePlans.Select(p => p.Id).ToList();
        // Only the plan id and type are loaded, which is enough to rebuild the duplicate-check
        // keys below.
        var sentNotifications = await _dbContext.DeprecationNotifications
            .AsNoTracking()
            .Where(n => planIds.Contains(n.DeprecationPlanId)
                     && n.NotificationType.StartsWith("sunset_reminder_"))
            .Select(n => new { n.DeprecationPlanId, n.NotificationType })
            .ToListAsync(cancellationToken);

        // The key format must match the one built at the key line inside the loop, or already sent
        // reminders would be sent again.
        var sentSet = sentNotifications
            .Select(n => $"{n.DeprecationPlanId}:{n.NotificationType}")
            .ToHashSet();

        // Taken once so every plan and offset is compared against the same instant.
        var now = DateTimeOffset.UtcNow;
        var count = 0;

        foreach (var plan in activePlans)
        {
            try
            {
                var policy = policies.GetValueOrDefault(plan.OrganizationId);
                // With no policy row, reminders are on; only an explicit false skips the plan.
                if (!(policy?.SendSunsetReminders ?? true))
                    continue;

                var reminderDays = ParseReminderDays(policy?.ReminderDaysBeforeSunset ?? "[30,14,7,1]");

                foreach (var day in reminderDays)
                {
                    // Offsets are checked as catch-up, not as an exact day: with sunset 10 days
                    // away, the 30 and 14 offsets are both due if not yet recorded, while 7 and 1
                    // are not.
                    var reminderDate = plan.SunsetAt.AddDays(-day);
                    if (now < reminderDate)
                        continue;

                    // The type looks like "sunset_reminder_7d", which matches the prefix filter
                    // used when loading sent notifications.
                    var notificationType = $"sunset_reminder_{day}d";
                    var key = $"{plan.Id}:{notificationType}";
                    if (sentSet.Contains(key))
                        continue;

                    var specInfo = await ResolveSpecInfoAsync(plan, cancellationToken);

                    var notification = Domain.Entities.DeprecationNotification.Create(
                        plan.Id, notificationType, plan.OrganizationId);
                    _dbContext.DeprecationNotifications.Add(notification);
                    // Marking the key at once means a repeated offset in the policy array, such as
                    // [7,7], sends only once.
                    sentSet.Add(key);

                    // A count of zero or a failed lookup leaves AffectedDependentCount null on the
                    // event.
                    var affectedCount = 0;
                    try
                    {
                        var dependents = await _serviceCatalog.GetSpecDependentsAsync(specInfo.SpecId, cancellationToken);
                        affectedCount = dependents.Count;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to resolve dependents for plan {PlanId}", plan.Id);
                    }

                    // Truncated toward zero, so 6.9 days gives 6, and a sunset already passed
                    // gives 0.
                    var daysRemaining = Math.Max(0, (int)(plan.SunsetAt - now).TotalDays);

                    // Offsets above 1 give a reminder with days remaining; an offset of 1 or less
                    // gives the imminent event.
                    var evt = day > 1
                        ? ApiDesignLifecycleEvent.DeprecationSunsetReminder(
                            plan.OrganizationId, plan.ProjectId,
                            specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                            plan.EntityType, plan.SunsetAt, daysRemaining) with
                        {
                            AffectedDependentCount = affectedCount <= 0 ? null : affectedCount,
                        }
                        : ApiDesignLifecycleEvent.DeprecationSunsetImminent(
                            plan.OrganizationId, plan.ProjectId,
                            specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                            plan.EntityType, plan.SunsetAt) with
                        {
                            AffectedDependentCount = affectedCount <= 0 ? null : affectedCount,
                        };

                    try
                    {
                        await _publisher.Publish(evt, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to publish sunset reminder event for plan {PlanId}", plan.Id);
                    }

                    // Counted even when publishing failed, so the row is still saved and that
                    // reminder is not retried on a later run.
                    count++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing reminders for deprecation plan {PlanId}", plan.Id);
            }
        }

        // A single save covers all plans; when nothing was counted, nothing is written.
        if (count > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Sent {Count} sunset reminder(s)", count);
        }
    }

    /// <summary>
    /// Returns the default offsets when the text is not a valid int array or is the JSON literal
    /// null.
    /// </summary>
    internal static int[] ParseReminderDays(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<int[]>(json) ?? new[] { 30, 14, 7, 1 };
        }
        catch
        {
            return new[] { 30, 14, 7, 1 };
        }
    }

    internal record SpecInfo(long SpecId, Guid SpecPublicId, string SpecName, Guid? VersionPublicId);

    /// <summary>
    /// "specVersion" joins through the spec version; any other entity type is treated as an
    /// endpoint id. When no row matches, it returns a placeholder with SpecId 0 and the name
    /// "Unknown".
    /// </summary>
    private async Task<SpecInfo> ResolveSpecInfoAsync(Domain.Entities.DeprecationPlan plan, CancellationToken ct)
    {
        if (plan.EntityType == "specVersion")
        {
            return await _dbContext.SpecVersions
                .Where(v => v.Id == plan.EntityId)
                .Join(_dbContext.ApiSpecifications, v => v.ApiSpecificationId, s => s.Id,
                    (v, s) => new SpecInfo(s.Id, s.PublicId, s.Name, v.PublicId))
                .FirstOrDefaultAsync(ct)
                ?? new SpecInfo(0, Guid.Empty, "Unknown", null);
        }

        return await _dbContext.Endpoints
            .Where(e => e.Id == plan.EntityId)
            .Join(_dbContext.ApiSpecifications, e => e.ApiSpecificationId, s => s.Id,
                (e, s) => new SpecInfo(s.Id, s.PublicId, s.Name, null))
            .FirstOrDefaultAsync(ct)
            ?? new SpecInfo(0, Guid.Empty, "Unknown", null);
    }
}
