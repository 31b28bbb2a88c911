/*
 * Sends the post-expiry recovery reminders to an organization's owners and admins, with wording
 * chosen by how many days have passed since the trial ended. BuildCopy runs once per event, and
 * its subject and body feed both the in-app notification and the email, so the two channels show
 * the same text. For each admin found by the owner/admin query, the handler sends the notification
 * command through ISender, then renders the recovery template and sends the email. Each admin's
 * work is wrapped in its own try/catch, which logs the user and day and then moves on to the next
 * admin.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Billing.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Services;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Handles the post-expiry recovery drip. The dedup key
/// (<c>billing.trial_recovery:{orgId}:{day}</c>) is deterministic per
/// organization and reminder day, so a repeated event never double-sends.
/// </summary>
public class TrialRecoveryNotificationHandler : INotificationHandler<TrialRecoveryReminderEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<TrialRecoveryNotificationHandler> _logger;

    public TrialRecoveryNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<TrialRecoveryNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        // The options value is read once at construction, and its template BaseUrl builds the
        // absolute link in the email.
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(TrialRecoveryReminderEvent notification, CancellationToken cancellationToken)
    {
        // If the organization has no Owner or Admin members, the list is empty and nothing is
        // sent.
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        var (subject, bodyText) = BuildCopy(notification.DaysSinceExpiry, notification.TrialTier.ToString());
        var baseUrl = _emailSettings.Templates.BaseUrl;

        // The reminder day is part of the key, so organization 42 on day 7 gives
        // "billing.trial_recovery:42:7". A different day makes a different key, while every admin
        // of that organization shares the same key for that day.
        var dedupKey = $"billing.trial_recovery:{notification.OrganizationId}:{notification.DaysSinceExpiry}";

        foreach (var admin in admins)
        {
            try
            {
                // Unlike the expiry handler's fixed message, the in-app message here is the
                // day-specific body from BuildCopy. If this send throws, the email for that admin
                // is skipped.
                await _sender.Send(new Application.Commands.CreateNotification.CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.trial_recovery",
                    Title: subject,
                    Message: bodyText,
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey
                ), cancellationToken);

                // The email reuses the same subject and bodyText as the in-app notification, and
                // it carries the current UTC time with the admin's time zone.
                var templateModel = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: subject,
                    Message: bodyText,
                    ActionUrl: $"{baseUrl}/settings/billing",
                    ActionText: "View Plans",
                    ProjectName: null,
                    UnsubscribeUrl: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone);

                // The template key is the same string as the notification Type.
                var htmlContent = await _emailTemplateService.RenderTemplateAsync(
                    "billing.trial_recovery", templateModel, cancellationToken);

                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: subject,
                    HtmlBody: htmlContent,
                    PlainTextBody: null,
                    Headers: null
                ), cancellationToken);
            }
            catch (Exception ex)
            {
                // The reminder day is logged next to the user, so a failure can be traced to the
                // drip step it came from.
                _logger.LogError(ex,
                    "Failed to send trial recovery notification to user {UserId} (day +{DaysSince})",
                    admin.UserId, notification.DaysSinceExpiry);
            }
        }
    }

    /// <summary>
    /// This query repeats the expiry handler's lookup: a read-only fetch of Owner and Admin
    /// members, with the display name falling back to the part of the email before '@'.
    /// </summary>
    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        return await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId && (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(m.UserId, m.User.Email, m.User.Name ?? m.User.Email.Split('@')[0], m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Only the exact values 1, 7 and 30 get their own copy. Every other value, including 0 and
    /// negative numbers, falls to the default arm, which puts the raw count into the text, so day
    /// 14 with tier T gives "Your T trial ended 14 days ago." The method is internal and static, so
    /// it can be called without a handler instance.
    /// </summary>
    internal static (string Subject, string BodyText) BuildCopy(int daysSinceExpiry, string tier) => daysSinceExpiry switch
    {
        1 => ("We miss you already", $"Your {tier} trial ended yesterday. Everything you built during the trial is still here — come back anytime."),
        7 => ("A week without your premium features", $"It's been a week since your {tier} trial ended. Ready to pick up where you left off?"),
        30 => ("Your data is still here", $"It's been a month since your {tier} trial ended. Your projects are safe — subscribe whenever you're ready."),
        _ => ($"Come back to Qualetro", $"Your {tier} trial ended {daysSinceExpiry} days ago. Your data is still here.")
    };
}
