/*
 * Turns a lifecycle event and its resolved recipients into email work: once the global email
 * switch is on and the list is non-empty, events whose type is in the immediate set are rendered
 * and sent one recipient at a time, and every other event becomes a digest entry row saved through
 * the notifications DbContext. Both paths share GetEmailContent, which maps the event type string
 * plus the event's concrete class to a title and optional message. The immediate path adds a
 * subject, a category unsubscribe link, an absolute deep link and template rendering. The digest
 * path stores the title, message and relative deep-link path, trying one batched save before a
 * per-recipient retry. The static helpers at the end only format monitoring and security details
 * into sentences.
 */
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.Events;
using ApiDesignEvents = Qualetro.Modules.ApiDesign.Domain.Events;
using DocumentationEvents = Qualetro.Modules.Documentation.Domain.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IdentityEvents = Qualetro.Modules.Identity.Domain.Events;
using MockServerEvents = Qualetro.Modules.MockServer.Domain.Events;
using MonitoringEvents = Qualetro.Modules.Monitoring.Domain.Events;
using ProjectsEvents = Qualetro.Modules.Projects.Domain.Events;
using SecurityEvents = Qualetro.Modules.Security.Domain.Events;
using TestingEvents = Qualetro.Modules.Testing.Domain.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Handles email notification delivery: critical events are sent immediately,
/// all other events are queued for the digest.
/// </summary>
public class EmailDeliveryChannel : IEmailDeliveryChannel
{
    /// <summary>
    /// Shared by the batched digest save and its per-recipient fallback, so both work against the
    /// same change tracker; that is why failed entries are detached before saving again.
    /// </summary>
    private readonly NotificationsDbContext _dbContext;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _templateService;
    private readonly IUnsubscribeTokenService _unsubscribeTokenService;
    private readonly IEmailLinkResolver _linkResolver;
    /// <summary>
    /// Read once in the constructor; its Enabled flag gates both delivery paths in
    /// EnqueueManyAsync.
    /// </summary>
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<EmailDeliveryChannel> _logger;

    /// <summary>
    /// Lifecycle event types that are delivered immediately by email rather than via the daily digest:
    /// test run failures and errors, breaking changes, blocked publishes and team invitations.
    /// Everything else uses the digest.
    /// </summary>
    public static readonly HashSet<string> ImmediateDeliveryEvents =
    [
        "test_run.failed",
        "test_run.error",
        "spec.breaking_change_detected",
        "style_guide.publish_blocked",
        "team.member_invited",
        "dependency.breaking_change",
    ];

    public EmailDeliveryChannel(
        NotificationsDbContext dbContext,
        IEmailService emailService,
        IEmailTemplateService templateService,
        IUnsubscribeTokenService unsubscribeTokenService,
        IEmailLinkResolver linkResolver,
        IOptions<EmailSettings> emailSettings,
        ILogger<EmailDeliveryChannel> logger)
    {
        _dbContext = dbContext;
        _emailService = emailService;
        _templateService = templateService;
        _unsubscribeTokenService = unsubscribeTokenService;
        _linkResolver = linkResolver;
        // The options value is captured here and kept for this instance's lifetime rather than
        // re-read on each call.
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task EnqueueManyAsync(
        LifecycleEvent evt,
        IReadOnlyList<EmailRecipient> recipients,
        CancellationToken ct = default)
    {
        // Checked before the recipient count and the event type, so with email disabled nothing is
        // sent and no digest row is written, and the method still completes without error.
        if (!_emailSettings.Enabled)
        {
            _logger.LogDebug("Email notifications are disabled globally");
            return;
        }

        // An empty list returns before any content is built or any database call is made.
        if (recipients.Count == 0)
        {
            return;
        }

        // The lookup uses the default string comparer of the HashSet, so it is exact and
        // case-sensitive: "test_run.failed" is sent immediately, but "Test_Run.Failed" would fall
        // through to the digest branch.
        if (ImmediateDeliveryEvents.Contains(evt.LifecycleEventType))
        {
            foreach (var recipient in recipients)
            {
                // Each recipient gets its own try so a failed render or send is logged and the
                // loop moves on to the next recipient. Nothing is rethrown, so the caller sees
                // success even if every send failed. The catch takes any Exception, including
                // cancellation, which is also just logged.
                try
                {
                    await SendImmediateEmailAsync(evt, recipient.UserId, recipient.UserName, recipient.Email, recipient.PreferredTimeZone, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing email for event {EventType} user {UserId}", evt.LifecycleEventType, recipient.UserId);
                }
            }
        }
        else
        {
            // The digest path handles its own save failures. Only exceptions raised while building
            // the entries, before its try block, reach the caller.
            await EnqueueDigestEntriesAsync(evt, recipients, ct);
        }
    }

    /// <summary>
    /// Sends an immediate email for critical events.
    /// Uses preferences already resolved by the caller.
    /// </summary>
    private async Task SendImmediateEmailAsync(
        LifecycleEvent evt,
        long userId,
        string userName,
        string email,
        string? preferredTimeZone,
        CancellationToken ct)
    {
        // The subject is built from the same title that GetEmailContent returns on the next line,
        // so the email heading and subject always agree.
        var subject = GetEmailSubject(evt);
        var (title, message) = GetEmailContent(evt);

        // The category is derived from the event type only. It is passed both to the unsubscribe
        // URL and to the template model, so the unsubscribe link is scoped to this user,
        // organization and category.
        var category = NotificationCategory.GetCategory(evt.LifecycleEventType);
        // The returned URL may be null or empty; that decides below whether unsubscribe headers
        // are attached.
        var unsubscribeUrl = _unsubscribeTokenService.GenerateUnsubscribeUrl(userId, evt.OrganizationId, category);

        // The resolver returns a path, not a full URL, or null when the event has no in-app
        // destination.
        var deepLinkPath = NotificationDeepLinks.ResolvePath(evt);
        // A trailing '/' on the app shell base is trimmed before the path is appended, so a base
        // ending in '/' followed by a path starting with '/' yields a single separator. A null
        // path leaves ActionUrl null.
        var actionUrl = deepLinkPath != null
            ? _linkResolver.GetAppShellBaseUrl().TrimEnd('/') + deepLinkPath
            : (string?)null;

        // BaseUrl comes from GetBaseUrl and can differ from the app shell base used for ActionUrl.
        // RecipientTimeZone is passed through as given and may be null.
        var templateModel = new EmailTemplateModel(
            UserName: userName,
            Title: title,
            Message: message,
            ActionUrl: actionUrl,
            ActionText: NotificationDeepLinks.ResolveActionText(evt),
            ProjectName: GetProjectName(evt),
            CreatedAt: evt.OccurredAt,
            BaseUrl: _linkResolver.GetBaseUrl(),
            UnsubscribeUrl: unsubscribeUrl,
            EventCategory: category,
            RecipientTimeZone: preferredTimeZone);

        // The event type string is passed as the template key, so each immediate event type is
        // rendered with its own template.
        var htmlBody = await _templateService.RenderTemplateAsync(
            evt.LifecycleEventType,
            templateModel,
            ct);

        // Headers stay null when there is no unsubscribe URL, so no empty or broken unsubscribe
        // header is ever sent.
        Dictionary<string, string>? headers = null;
        if (!string.IsNullOrEmpty(unsubscribeUrl))
        {
            // The angle-bracketed URL plus the "List-Unsubscribe=One-Click" post header is the
            // standard pair that lets mail clients offer a one-click unsubscribe by POSTing to
            // that URL.
            headers = new Dictionary<string, string>
            {
                ["List-Unsubscribe"] = $"<{unsubscribeUrl}>",
                ["List-Unsubscribe-Post"] = "List-Unsubscribe=One-Click"
            };
        }

        // The metadata tags the message with its event type and an "immediate" delivery mode,
        // which separates these sends from digest mail.
        var emailRequest = new EmailRequest(
            RecipientEmail: email,
            RecipientName: userName,
            Subject: subject,
            HtmlBody: htmlBody,
            Metadata: new Dictionary<string, string>
            {
                ["event_type"] = evt.LifecycleEventType,
                ["delivery_mode"] = "immediate"
            },
            Headers: headers);

        // Any exception from the email service propagates to the per-recipient catch in
        // EnqueueManyAsync, so the success log below is written only after a send returns.
        await _emailService.SendEmailAsync(emailRequest, ct);

        _logger.LogInformation(
            "Immediate email sent to {Email} for critical event {EventType}",
            email, evt.LifecycleEventType);
    }

    /// <summary>
    /// Inserts the digest entries for all resolved recipients in a single batched <c>SaveChanges</c>
    /// call. If that batch fails (e.g. a value exceeds a column's max length, which would otherwise
    /// roll back the entire batch), falls back to inserting each recipient's entry individually so
    /// a single bad entry affects only that recipient.
    /// </summary>
    private async Task EnqueueDigestEntriesAsync(
        LifecycleEvent evt,
        IReadOnlyList<EmailRecipient> recipients,
        CancellationToken ct)
    {
        // Category, title and message depend only on the event, not the recipient, so they are
        // computed once and reused for every entry and for the fallback.
        var category = NotificationCategory.GetCategory(evt.LifecycleEventType);
        var (title, message) = GetEmailContent(evt);

        // ToList materializes the entries so the same instances are added, saved and, on failure,
        // detached. Re-enumerating the query would create new objects the context never tracked.
        var entries = recipients
            .Select(recipient => CreateDigestEntry(evt, recipient.UserId, category, title, message))
            .ToList();

        try
        {
            // All entries go in with one SaveChanges call, which is one round trip for the whole
            // recipient list.
            _dbContext.EmailDigestEntries.AddRange(entries);
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogDebug(
                "Queued {EntryCount} email digest entries for category {Category}",
                entries.Count, category);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Batched digest insert failed for {EntryCount} recipients of event {EventType} — retrying per recipient",
                entries.Count, evt.LifecycleEventType);

            // Discard the batch state so the fallback loop starts clean; the batched save left
            // the tracked entries in an indeterminate state in the DbContext change tracker.
            foreach (var entry in entries)
            {
                _dbContext.Entry(entry).State = EntityState.Detached;
            }

            // The fallback builds fresh entries rather than reusing the detached ones. With n
            // recipients it costs n separate saves.
            await EnqueueDigestEntriesIndividuallyAsync(evt, recipients, category, title, message, ct);
        }
    }

    /// <summary>
    /// Per-recipient fallback for <see cref="EnqueueDigestEntriesAsync"/>: inserts and saves
    /// one recipient at a time so a failure (and the rollback that comes with it) is isolated
    /// to that recipient instead of failing the whole batch.
    /// </summary>
    private async Task EnqueueDigestEntriesIndividuallyAsync(
        LifecycleEvent evt,
        IReadOnlyList<EmailRecipient> recipients,
        string category,
        string title,
        string message,
        CancellationToken ct)
    {
        // Each iteration is an independent add-and-save, so a recipient's row is committed before
        // the next one is attempted.
        foreach (var recipient in recipients)
        {
            // A new entity is created per attempt; none of the batch's detached instances are
            // reused.
            var entry = CreateDigestEntry(evt, recipient.UserId, category, title, message);

            try
            {
                _dbContext.EmailDigestEntries.Add(entry);
                await _dbContext.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                // Detaching the failed entry is required: left in the Added state, it would be
                // inserted again by the next recipient's SaveChanges, and every later recipient
                // would then fail on the same bad row.
                _dbContext.Entry(entry).State = EntityState.Detached;
                _logger.LogError(ex,
                    "Error processing email for event {EventType} user {UserId}",
                    evt.LifecycleEventType, recipient.UserId);
            }
        }
    }

    /// <summary>
    /// Builds a digest entry for one recipient from already-resolved event data and the event's
    /// deep link (via <see cref="NotificationDeepLinks.ResolvePath"/>).
    /// </summary>
    private static EmailDigestEntry CreateDigestEntry(
        LifecycleEvent evt,
        long userId,
        string category,
        string title,
        string message)
    {
        // Only the relative path is stored, without the app shell base that the immediate path
        // prepends.
        var deepLinkUrl = NotificationDeepLinks.ResolvePath(evt);

        // The actor's name is stored with the entry, alongside the title and message already built
        // from the event.
        return EmailDigestEntry.Create(
            userId: userId,
            organizationId: evt.OrganizationId,
            category: category,
            eventType: evt.LifecycleEventType,
            title: title,
            message: message,
            actionUrl: deepLinkUrl,
            actorUserName: evt.ActorUserName);
    }

    /// <summary>
    /// Arms are tried top to bottom by runtime type. Events of any class not listed here fall to
    /// the discard arm and yield null, including mock server, team, portal build and schema drift
    /// events.
    /// </summary>
    internal static string? GetProjectName(LifecycleEvent evt) => evt switch
    {
        TestingEvents.TestRunLifecycleEvent t => t.ProjectName,
        MonitoringEvents.MonitoringLifecycleEvent m => m.ProjectName,
        SecurityEvents.SecurityLifecycleEvent s => s.ProjectName,
        ApiDesignEvents.ApiDesignLifecycleEvent a => a.ProjectName,
        ProjectsEvents.ProjectLifecycleEvent p => p.ProjectName,
        _ => null
    };

    internal static string GetEmailSubject(LifecycleEvent evt)
    {
        // Only the title is needed, so the message half of the tuple is discarded.
        var (title, _) = GetEmailContent(evt);
        // Subjects always have the form "[Qualetro] <title>", for example "[Qualetro] Test suite
        // 'Smoke' failed".
        return $"[Qualetro] {title}";
    }

    /// <summary>
    /// Both delivery paths use this for their text, and GetEmailSubject uses it too, so a change
    /// here alters immediate emails, digest entries and subjects together.
    /// </summary>
    internal static (string Title, string? Message) GetEmailContent(LifecycleEvent evt)
    {
        // A null actor name is interpolated as empty text in the messages below.
        var actor = evt.ActorUserName;

        // Arms are matched top to bottom on the exact, case-sensitive type string. Where a type
        // has a guarded arm ("when evt is …") followed by a plain arm, the guarded arm uses the
        // event's fields and the plain one is a generic fallback for other classes. Types with
        // only a guarded arm fall to the final discard when the class does not match. For example,
        // "spec.published" raised by a non-ApiDesign event yields the title "<actor>:
        // spec.published" and a null message. Unknown types take the same discard arm.
        return evt.LifecycleEventType switch
        {
            "test_run.passed" when evt is TestingEvents.TestRunLifecycleEvent t =>
                ($"Test suite '{t.TestSuiteName}' passed", $"{t.PassedCases}/{t.TotalCases} tests passed in {t.TestSuiteName}."),
            "test_run.passed" =>
                ("Test run passed", $"A test run triggered by {actor} has passed."),
            "test_run.failed" when evt is TestingEvents.TestRunLifecycleEvent t =>
                ($"Test suite '{t.TestSuiteName}' failed", $"{t.FailedCases} of {t.TotalCases} tests failed in {t.TestSuiteName}."),
            "test_run.failed" =>
                ("Test run failed", $"A test run triggered by {actor} has failed."),
            "test_run.error" when evt is TestingEvents.TestRunLifecycleEvent t =>
                ($"Test suite '{t.TestSuiteName}' error", $"A test run of {t.TestSuiteName} triggered by {actor} encountered an error."),
            "test_run.error" =>
                ("Test run error", $"A test run triggered by {actor} encountered an error."),
            "test_run.completed" when evt is TestingEvents.TestRunLifecycleEvent t =>
                ($"Test suite '{t.TestSuiteName}' completed", $"{t.PassedCases}/{t.TotalCases} tests passed in {t.TestSuiteName}."),
            "test_run.completed" =>
                ("Test run completed", $"A test run triggered by {actor} has completed."),
            "schema_drift.detected" when evt is TestingEvents.SchemaDriftLifecycleEvent d =>
                ($"Schema drift detected in {d.SpecName}", $"{d.TestCasesWithDrift} of {d.TotalTestCasesChecked} test cases linked to {d.SpecName} have schema drift."),

            "spec.published" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ($"{a.SpecName} v{a.VersionNumber} published", $"{actor} published {a.SpecName} version {a.VersionNumber}."),
            "spec.deprecated" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ($"{a.SpecName} v{a.VersionNumber} deprecated", $"{actor} deprecated {a.SpecName} version {a.VersionNumber}."),
            "spec.breaking_change_detected" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Breaking changes in " + a.SpecName, $"{actor} made changes that include breaking API changes in {a.SpecName}."),
            "spec.breaking_change_detected" =>
                ("Breaking changes detected", $"{actor} made changes that include breaking API changes."),
            "endpoint.created" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Endpoint created in " + a.SpecName, $"{actor} created {a.EndpointMethod} {a.EndpointPath} in {a.SpecName}."),
            "endpoint.updated" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Endpoint updated in " + a.SpecName, $"{actor} updated {a.EndpointMethod} {a.EndpointPath} in {a.SpecName}."),
            "endpoint.deleted" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Endpoint deleted in " + a.SpecName, $"{actor} deleted {a.EndpointMethod} {a.EndpointPath} from {a.SpecName}."),
            "version.created" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("New version of " + a.SpecName, $"{actor} created version {a.VersionNumber} of {a.SpecName}."),
            "version.status_changed" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ($"{a.SpecName} v{a.VersionNumber} status changed", $"{actor} changed {a.SpecName} v{a.VersionNumber} from {a.PreviousStatus} to {a.NewStatus}."),
            "schema.created" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Schema created in " + a.SpecName, $"{actor} created schema '{a.SchemaName}' in {a.SpecName}."),
            "schema.updated" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Schema updated in " + a.SpecName, $"{actor} updated schema '{a.SchemaName}' in {a.SpecName}."),
            "schema.deleted" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Schema deleted in " + a.SpecName, $"{actor} deleted schema '{a.SchemaName}' from {a.SpecName}."),
            "style_guide.violations_found" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Style guide violations in " + a.SpecName, $"Validation found {a.ViolationErrorCount} error(s) and {a.ViolationWarningCount} warning(s) in {a.SpecName}."),
            "style_guide.publish_blocked" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Publish blocked for " + a.SpecName, $"Publishing {a.SpecName} was blocked due to {a.ViolationErrorCount} style guide error(s)."),
            "style_guide.publish_blocked" =>
                ("Publish blocked", $"Publishing was blocked due to style guide violations."),
            "style_guide.config_changed" =>
                ("Style guide config changed", $"{actor} updated the style guide configuration."),

            "project.created" when evt is ProjectsEvents.ProjectLifecycleEvent p =>
                ($"Project '{p.ProjectName}' created", $"{actor} created a new project '{p.ProjectName}'."),
            "project.archived" when evt is ProjectsEvents.ProjectLifecycleEvent p =>
                ($"Project '{p.ProjectName}' archived", $"{actor} archived the project '{p.ProjectName}'."),

            "mock_server.enabled" when evt is MockServerEvents.MockServerLifecycleEvent m =>
                ("Mock server enabled", $"{actor} enabled the mock server{(m.MockServerName != null ? $" '{m.MockServerName}'" : "")}."),
            "mock_server.enabled" =>
                ("Mock server enabled", $"{actor} enabled the mock server."),
            "mock_server.disabled" when evt is MockServerEvents.MockServerLifecycleEvent m =>
                ("Mock server disabled", $"{actor} disabled the mock server{(m.MockServerName != null ? $" '{m.MockServerName}'" : "")}."),
            "mock_server.disabled" =>
                ("Mock server disabled", $"{actor} disabled the mock server."),
            "mock_server.config_changed" when evt is MockServerEvents.MockServerLifecycleEvent m =>
                ("Mock server config changed", $"{actor} updated the mock server configuration{(m.MockServerName != null ? $" for '{m.MockServerName}'" : "")}."),
            "mock_server.config_changed" =>
                ("Mock server config changed", $"{actor} updated the mock server configuration."),

            "team.member_invited" when evt is IdentityEvents.TeamLifecycleEvent e =>
                ($"New team member invited", $"{actor} invited {e.AffectedUserName} to {e.OrganizationName}{(e.InvitedRole != null ? $" as {e.InvitedRole}" : "")}."),
            "team.member_invited" =>
                ("New team member invited", $"{actor} invited a new team member."),
            "team.member_removed" when evt is IdentityEvents.TeamLifecycleEvent e =>
                ("Team member removed", $"{actor} removed {e.AffectedUserName} from {e.OrganizationName}."),
            "team.member_removed" =>
                ("Team member removed", $"{actor} removed a team member."),
            "team.role_changed" when evt is IdentityEvents.TeamLifecycleEvent e =>
                ($"Role changed for {e.AffectedUserName}", $"{actor} changed {e.AffectedUserName}'s role from {e.PreviousRole} to {e.NewRole} in {e.OrganizationName}."),
            "team.role_changed" =>
                ("Team role changed", $"{actor} changed a team member's role."),

            "monitor.incident_opened" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"{m.MonitorName} is down", $"{DescribeMonitor(m)} is not responding as expected. {DescribeCause(m)}{DescribeStreak(m)}"),
            "monitor.incident_resolved" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"{m.MonitorName} recovered", $"{DescribeMonitor(m)} is responding normally again{DescribeDowntime(m)}."),
            "monitor.recovered" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"{m.MonitorName} recovered", $"{DescribeMonitor(m)} is responding normally again."),
            "monitor.check_failed" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"Check failed for {m.MonitorName}", $"A check against {DescribeMonitor(m)} failed. {DescribeCause(m)}"),
            "monitor.latency_threshold" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"{m.MonitorName} is slow", $"{DescribeMonitor(m)} responded in {m.ResponseTimeMs}ms, above its configured threshold."),
            "monitor.schema_drift_detected" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"Contract drift in {m.MonitorName}", $"The live response from {DescribeMonitor(m)} no longer matches the published spec — {m.DriftErrorCount ?? 0} error(s), {m.DriftWarningCount ?? 0} warning(s)."),
            "monitor.endpoint_orphaned" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"{m.MonitorName} points at a deleted endpoint", $"{DescribeMonitor(m)} is linked to an endpoint that no longer exists. Schema validation will fail until it is repointed."),
            "monitor.new_endpoints_detected" when evt is MonitoringEvents.MonitoringLifecycleEvent m =>
                ($"{m.NewEndpointCount} unmonitored endpoint(s) in {m.SpecName}", $"{m.NewEndpointCount} endpoint(s) in {m.SpecName} ({m.VersionLabel}) have no monitor yet."),

            "security.scan_completed" when evt is SecurityEvents.SecurityLifecycleEvent s =>
                ($"Security scan finished: {s.ScanProfileName}", $"The scan produced {s.CriticalCount} critical, {s.HighCount} high, {s.MediumCount} medium and {s.LowCount} low findings."),
            "security.finding_new" when evt is SecurityEvents.SecurityLifecycleEvent s =>
                ($"New {s.FindingSeverity} finding: {s.FindingTitle}", $"The scan profile '{s.ScanProfileName}' found a new {s.FindingSeverity} issue{DescribePath(s)}."),
            "security.finding_reopened" when evt is SecurityEvents.SecurityLifecycleEvent s =>
                ($"Security finding reopened: {s.FindingTitle}", $"A finding that was previously resolved has reappeared in '{s.ScanProfileName}'{DescribePath(s)}."),

            "project.member_added" =>
                ("Project member added", $"{actor} added a member to a project."),
            "project.member_removed" =>
                ("Project member removed", $"{actor} removed a member from a project."),

            "portal.build.completed" when evt is DocumentationEvents.PortalBuildLifecycleEvent p =>
                ($"Portal build completed (v{p.DocVersionLabel})", $"Portal build for v{p.DocVersionLabel} completed successfully. {p.PageCount} pages generated in {p.DurationMs}ms."),
            "portal.build.failed" when evt is DocumentationEvents.PortalBuildLifecycleEvent p =>
                ($"Portal build failed (v{p.DocVersionLabel})", $"Portal build for v{p.DocVersionLabel} failed after {p.DurationMs}ms: {p.ErrorMessage}"),

            "dependency.breaking_change" when evt is ApiDesignEvents.ApiDesignLifecycleEvent a =>
                ("Breaking changes may affect your project", $"Breaking changes in {a.SpecName} v{a.VersionNumber} may impact {a.AffectedDependentCount} dependent service(s). Review the changelog and update your integrations."),
            "dependency.breaking_change" =>
                ("Breaking changes may affect your project", $"{actor} published breaking changes that may impact dependent services."),

            _ => ($"{actor}: {evt.LifecycleEventType}", null),
        };
    }

    // ── Email description helpers ──

    /// <summary>Names a monitor together with its project for the email sentence.</summary>
    private static string DescribeMonitor(MonitoringEvents.MonitoringLifecycleEvent m) =>
        m.ProjectName is null ? m.MonitorName : $"{m.MonitorName} ({m.ProjectName})";

    /// <summary>
    /// Plain-language account of the failure, prefixed with the observed status code when one was captured.
    /// </summary>
    private static string DescribeCause(MonitoringEvents.MonitoringLifecycleEvent m)
    {
        // A null, empty or whitespace-only cause is replaced with a default sentence, so the
        // message never ends with a blank cause.
        var cause = string.IsNullOrWhiteSpace(m.IncidentCause) ? "The check failed." : m.IncidentCause;
        // The status code is prefixed only when present. With status 503 and a blank cause, this
        // returns "HTTP 503 — The check failed."; with no status code, it returns the cause alone.
        return m.StatusCode is { } code ? $"HTTP {code} — {cause}" : cause;
    }

    /// <summary>How many checks had failed in a row when this was sent.</summary>
    private static string DescribeStreak(MonitoringEvents.MonitoringLifecycleEvent m) =>
        m.ConsecutiveFailures is > 0 ? $" Failed {m.ConsecutiveFailures} consecutive check(s)." : string.Empty;

    /// <summary>How long the monitor was down, for the recovery email.</summary>
    private static string DescribeDowntime(MonitoringEvents.MonitoringLifecycleEvent m) =>
        m.IncidentDurationSeconds is > 0 ? $" after {m.IncidentDurationSeconds / 60} minute(s) of downtime" : string.Empty;

    /// <summary>" at /path" when the finding has an affected path, otherwise nothing.</summary>
    private static string DescribePath(SecurityEvents.SecurityLifecycleEvent s) =>
        s.FindingPath is null ? string.Empty : $" at {s.FindingPath}";
}
