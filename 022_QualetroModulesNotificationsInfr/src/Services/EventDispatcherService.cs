using MediatR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Testing.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Projects.Domain.Events;
using Qualetro.Modules.MockServer.Domain.Events;
using Qualetro.Modules.Identity.Domain.Events;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Security.Domain.Events;
using Qualetro.Shared.Events;
using Hangfire;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Infrastructure.Jobs;
using System.Text.Json;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// Notification fan-out for lifecycle events. Each INotificationHandler subscribes to a
/// specific domain lifecycle event type and the single shared DispatchAsync helper resolves
/// per-user recipients, applies the notification preference matrix (in-app on/off, email
/// on/off, webhook always-on) and delegates per-channel delivery.
///
/// INVARIANT: every domain lifecycle event type handled by an
/// INotificationHandler&lt;TLifecycleEvent&gt; on this class MUST be registered as a
/// NotificationCategory.Continuous or NotificationCategory.Transactional type. Missing
/// registrations silently yield real-time-default preferences.
///
/// Organization-wide recipients come from the Identity module's
/// organization_members table via IdentityDbContext directly (no
/// service-level query API exists in the Identity Infrastructure layer today).
/// </summary>
public class EventDispatcherService :
    INotificationHandler<TestRunLifecycleEvent>,
    INotificationHandler<ApiDesignLifecycleEvent>,
    INotificationHandler<ProjectLifecycleEvent>,
    INotificationHandler<MockServerLifecycleEvent>,
    INotificationHandler<TeamLifecycleEvent>,
    INotificationHandler<PortalBuildLifecycleEvent>,
    INotificationHandler<DocumentationLifecycleEvent>,
    INotificationHandler<MonitoringLifecycleEvent>,
    INotificationHandler<SchemaDriftLifecycleEvent>,
    INotificationHandler<SecurityLifecycleEvent>
{
    // Machine-driven webhook event types that never have a human actor-suppression concern
    // and never appear in the notification preference matrix (always-on webhooks).
    private static bool IsWebhookOnlyEvent(string lifecycleEventType) =>
        lifecycleEventType == "test_run.completed" ||
        lifecycleEventType.StartsWith("merge_request.", StringComparison.Ordinal);

    // Users-per-query page size. Links are looked up and fanned out page by page so
    // memory pressure stays bounded even for very large organizations.
    internal const int MemberPageSize = 1000;

    // Cool-down window during which repeated `security.scan_completed` summaries for the same
    // scan profile are suppressed. `Internal` so tests can reference the same value rather
    // than hardcoding it.
    internal static readonly TimeSpan SecurityScanSummaryCooldown = TimeSpan.FromMinutes(5);

    private readonly IdentityDbContext _identityDbContext;
    private readonly INotificationPreferenceResolver _preferenceResolver;
    private readonly IInAppDeliveryChannel _inAppChannel;
    private readonly IEmailDeliveryChannel _emailChannel;
    private readonly IWebhookDeliveryChannel _webhookChannel;
    private readonly IMemoryCache _memoryCache;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ILogger<EventDispatcherService> _logger;

    public EventDispatcherService(
        IdentityDbContext identityDbContext,
        INotificationPreferenceResolver preferenceResolver,
        IInAppDeliveryChannel inAppChannel,
        IEmailDeliveryChannel emailChannel,
        IWebhookDeliveryChannel webhookChannel,
        IMemoryCache memoryCache,
        IBackgroundJobClient backgroundJobClient,
        ILogger<EventDispatcherService> logger)
    {
        _identityDbContext = identityDbContext;
        _preferenceResolver = preferenceResolver;
        _inAppChannel = inAppChannel;
        _emailChannel = emailChannel;
        _webhookChannel = webhookChannel;
        _memoryCache = memoryCache;
        _backgroundJobClient = backgroundJobClient;
        _logger = logger;
    }

    /// <summary>
    /// These handlers only enqueue a background job and return, so MediatR publishing does not wait
    /// for delivery.
    /// </summary>
    public Task Handle(TestRunLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(ApiDesignLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(ProjectLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(MockServerLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(TeamLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(PortalBuildLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(DocumentationLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(MonitoringLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);
    public Task Handle(SchemaDriftLifecycleEvent notification, CancellationToken cancellationToken) => EnqueueFanOut(notification);

    /// <summary>
    /// Enqueues durable per-event notification fan-out. The repeatable sweep remains a safety
    /// net, but domain lifecycle events are no longer arbitrarily dropped if the in-process
    /// MediatR handler times out or the process exits mid-delivery.
    /// </summary>
    private Task EnqueueFanOut(LifecycleEvent evt)
    {
        try
        {
            // The event is stored as its runtime type's assembly-qualified name plus JSON
            // serialized against that runtime type, so the job can rebuild the concrete event with
            // its derived properties rather than only the base LifecycleEvent members.
            // CancellationToken.None is passed because the request token would be meaningless by
            // the time the job runs.
            _ = _backgroundJobClient.Enqueue<EventFanOutJob>(job =>
                job.ExecuteAsync(
                    evt.GetType().AssemblyQualifiedName!,
                    JsonSerializer.Serialize(evt, evt.GetType(), (JsonSerializerOptions?)null),
                    CancellationToken.None));
        }
        catch (Exception ex)
        {
            // An enqueue failure is logged and swallowed, so the MediatR publisher never fails
            // because of notifications. That event is then not delivered by this path.
            _logger.LogError(ex, "Failed to enqueue notification fan-out for event {EventType}", evt.LifecycleEventType);
        }

        // The method always completes successfully, whether or not enqueueing worked.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Security events use this handler instead of the one-line EnqueueFanOut handlers because they
    /// are filtered and throttled first. Suppression must run before throttling, or a dropped event
    /// would consume the profile's cooldown slot.
    /// </summary>
    public async Task Handle(SecurityLifecycleEvent notification, CancellationToken cancellationToken)
    {
        // Suppress entirely when the subscriber's profile gates all of:
        //   - opt-out of new/reopened findings (NotifyOnCritical && NotifyOnHigh both false)
        //   - opt-out of the per-scan summary (degenerate today; reserved for a future
        //     NotifyOnScanCompleted flag — no NotifyOnLow flag exists on the profile)
        // This check is evaluated first so that a profile with findings notifications disabled
        // never consumes the per-profile throttle slot that the next security.scan_completed
        // summary would otherwise need.
        if (ShouldSuppressSecurityEvent(notification))
        {
            _logger.LogDebug(
                "Suppressing security event {EventType} for profile {ProfileId}: gates not satisfied",
                notification.LifecycleEventType, notification.ScanProfilePublicId);
            // Suppressed events are never enqueued and leave no throttle entry.
            return;
        }

        // Throttle per-profile scan summaries (security.scan_completed only). The cooldown
        // window is checked AFTER suppression so a suppressed event cannot consume the slot.
        if (notification.LifecycleEventType == "security.scan_completed" &&
            IsSecuritySummaryThrottled(notification))
        {
            _logger.LogInformation(
                "Throttled security scan summary for profile {ProfileId} (cooldown {Cooldown})",
                notification.ScanProfilePublicId, SecurityScanSummaryCooldown);
            // A throttled summary is dropped, not deferred. Nothing re-sends it after the cooldown
            // ends.
            return;
        }

        await EnqueueFanOut(notification);
    }

    /// <summary>
    /// Decides whether a security event should be dropped before fan-out, based on the two
    /// per-profile gates controlled by the ScanProfile entity:
    ///   - NotifyOnCritical / NotifyOnHigh govern new + reopened findings.
    ///   - `security.scan_completed` (the scan_complete summary) has no dedicated flag yet;
    ///     a future iteration can introduce NotifyOnScanCompleted and reuse this path.
    ///
    /// Suppression flow:
    ///   - When both NotifyOnCritical and NotifyOnHigh are false, every security event,
    ///     including `security.scan_completed`, is suppressed.
    ///   - Otherwise `security.scan_completed` is not suppressed at this gate.
    ///   - For `security.finding_new` / `security.finding_reopened`, suppress when the
    ///     FindingSeverity falls into a category whose flag is false (Critical ⇅
    ///     NotifyOnCritical, High ⇅ NotifyOnHigh). Any other or missing severity is
    ///     gated by NotifyOnHigh.
    /// </summary>
    internal static bool ShouldSuppressSecurityEvent(SecurityLifecycleEvent evt)
    {
        // With both flags off, every security event is dropped, including scan summaries, before
        // any throttle slot is taken.
        if (!evt.NotifyOnCritical && !evt.NotifyOnHigh)
        {
            return true;
        }

        if (evt.LifecycleEventType == "security.scan_completed")
        {
            return false;
        }

        // Findings events: gate by severity.
        if (evt.LifecycleEventType is "security.finding_new" or "security.finding_reopened")
        {
            // A severity other than Critical or High, or none at all, follows NotifyOnHigh. For
            // example, a Medium finding with NotifyOnHigh false is suppressed even when
            // NotifyOnCritical is true.
            return evt.FindingSeverity switch
            {
                Qualetro.Modules.Security.Domain.Enums.Severity.Critical => !evt.NotifyOnCritical,
                Qualetro.Modules.Security.Domain.Enums.Severity.High => !evt.NotifyOnHigh,
                _ => !evt.NotifyOnHigh
            };
        }

        // Security event types other than findings and scan summaries are never suppressed here
        // once at least one flag is on.
        return false;
    }

    /// <summary>
    /// Returns true if a <c>security.scan_completed</c> summary for the same scan profile
    /// arrived inside the suppression window. Otherwise marks the profile as recently
    /// summarised and returns false.
    /// </summary>
    private bool IsSecuritySummaryThrottled(SecurityLifecycleEvent evt)
    {
        // The key is scoped to one scan profile, so summaries for different profiles never
        // throttle each other.
        var cacheKey = $"security:scan-summary:{evt.ScanProfilePublicId}";

        // Only the presence of the key matters, not the stored timestamp. The first summary for a
        // profile passes and sets an entry that expires after the cooldown. With a 5-minute
        // cooldown, a summary at minute 0 passes, one at minute 3 is throttled, and one at minute
        // 5 or later passes again. The cache is per process, so each instance throttles on its
        // own.
        if (_memoryCache.TryGetValue<DateTimeOffset>(cacheKey, out _))
        {
            return true;
        }

        _memoryCache.Set(cacheKey, DateTimeOffset.UtcNow, SecurityScanSummaryCooldown);
        return false;
    }

    public async Task DispatchAsync(LifecycleEvent evt, CancellationToken ct)
    {
        try
        {
            // The category selects which preference set the resolver applies to every recipient of
            // this event.
            var category = NotificationCategory.GetCategory(evt.LifecycleEventType);

            _logger.LogInformation(
                "Dispatching event {EventType} (category: {Category}) for org {OrgId}",
                evt.LifecycleEventType, category, evt.OrganizationId);

            // Machine-driven webhook events bypass the preference matrix entirely (always-on
            // for verified webhook subscribers, no per-user recipient resolution needed).
            if (IsWebhookOnlyEvent(evt.LifecycleEventType))
            {
                // Webhook-only events skip member lookup and preferences, and go out once through
                // the webhook channel.
                await _webhookChannel.DeliverAsync(evt, ct);
                return;
            }

            // Walk the organization's membership rows in id-ordered pages so memory stays
            // bounded for any organization size. Webhook delivery is decoupled from this
            // pass: webhooks fan out at organization level exactly once per event after
            // the member pages have been fully enqueued.
            long lastUserId = 0;

            // The loop ends only on an empty page or a short page. Every full page triggers
            // another query.
            while (true)
            {
                // Keyset paging: each query takes members with UserId above the last one seen, in
                // UserId order, so rows are neither skipped nor repeated between pages. With 2,500
                // members the pages are 1,000, 1,000 and 500, and the short last page ends the
                // loop at the page-size check. With exactly 2,000 members a third query returns
                // nothing and the empty-page check ends it.
                var memberPage = await _identityDbContext.OrganizationMembers
                    .AsNoTracking()
                    .Where(m => m.OrganizationId == evt.OrganizationId && m.UserId > lastUserId)
                    .OrderBy(m => m.UserId)
                    .Select(m => new
                    {
                        m.UserId,
                        Email = m.User.Email,
                        Name = m.User.Name,
                        PreferredTimeZone = m.User.PreferredTimeZone
                    })
                    .Take(MemberPageSize)
                    .ToListAsync(ct);

                if (memberPage.Count == 0)
                {
                    break;
                }

                // The cursor advances from the unfiltered page before the actor is removed. If the
                // actor were the last row, the next page would still start after them.
                lastUserId = memberPage[^1].UserId;

                // The actor is never told about their own action. A page holding only the actor
                // produces no recipients, but paging still continues.
                var otherMembers = memberPage
                    .Where(m => m.UserId != evt.ActorUserId)
                    .ToList();

                if (otherMembers.Count > 0)
                {
                    var prefs = await _preferenceResolver.ResolveForUsersAsync(
                        otherMembers.Select(m => m.UserId).ToList(),
                        evt.OrganizationId,
                        category,
                        ct);

                    // A member missing from the resolved preferences gets neither an in-app
                    // message nor an email.
                    var inAppRecipients = otherMembers
                        .Where(r => prefs.TryGetValue(r.UserId, out var p) && p.InAppEnabled)
                        .Select(r => r.UserId)
                        .ToList();

                    if (inAppRecipients.Count > 0)
                    {
                        await _inAppChannel.DeliverToUsersAsync(evt, inAppRecipients, ct);
                    }

                    var emailRecipients = otherMembers
                        .Where(r => prefs.TryGetValue(r.UserId, out var p) && p.EmailEnabled)
                        .Select(r => new EmailRecipient(
                            r.UserId,
                            r.Name ?? r.Email.Split('@')[0],
                            r.Email,
                            r.PreferredTimeZone))
                        .ToList();

                    if (emailRecipients.Count > 0)
                    {
                        // An email enqueue failure is logged per page, so later pages and the
                        // organization webhook still run.
                        try
                        {
                            await _emailChannel.EnqueueManyAsync(evt, emailRecipients, ct);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex,
                                "Error dispatching event {EventType} to {RecipientCount} email recipients",
                                evt.LifecycleEventType, emailRecipients.Count);
                        }
                    }
                }

                if (memberPage.Count < MemberPageSize)
                {
                    break;
                }
            }

            // Org-level webhook delivery: exactly one delivery attempt per verified subscriber
            // after the member pages above have been fully enqueued. Per-user fan-out is
            // prohibited as it would multiply webhook calls per org membership.
            await _webhookChannel.DeliverAsync(evt, ct);
        }
        catch (Exception ex)
        {
            // Any failure, whether in the member query, preference resolution, in-app delivery or
            // webhook delivery, is logged and swallowed. The caller never sees an exception from
            // this method, and members on later pages get nothing from this run.
            _logger.LogError(ex,
                "Error in EventDispatcherService for event {EventType}",
                evt.LifecycleEventType);
        }
    }
}
