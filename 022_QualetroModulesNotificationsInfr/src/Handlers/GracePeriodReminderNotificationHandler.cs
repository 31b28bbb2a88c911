/*
 * Reacts to a grace-period reminder event by notifying each owner or admin of the organization,
 * both in-app and by email. Handle first loads the recipients through GetOrgAdminsAsync. It then
 * builds the title, date text and dedup key once, and reuses them for every admin. For each admin
 * it sends a CreateNotificationCommand through MediatR, renders the billing template and emails
 * the resulting HTML. Failures are caught per admin, so one bad recipient does not stop the
 * others.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Sends grace period expiry reminders to all org admins/owners.
/// </summary>
public class GracePeriodReminderNotificationHandler : INotificationHandler<GracePeriodReminderEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    /// <summary>
    /// Read once from IOptions when the handler is constructed; its Templates.BaseUrl turns the
    /// relative billing path into an absolute email link.
    /// </summary>
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<GracePeriodReminderNotificationHandler> _logger;

    public GracePeriodReminderNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<GracePeriodReminderNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(GracePeriodReminderEvent notification, CancellationToken cancellationToken)
    {
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);

        var gracePeriodEndDate = notification.GracePeriodEndsAt;
        // The format gives the abbreviated month name, the day without a leading zero and a
        // four-digit year, using the current culture; this one string is used in both the in-app
        // and email messages.
        var dateStr = gracePeriodEndDate.ToString("MMM d, yyyy");
        // Only exactly one is singular: DaysRemaining 1 gives "1 day remaining", 3 gives "3 days
        // remaining" and 0 gives "0 days remaining".
        var dayWord = notification.DaysRemaining == 1 ? "day" : "days";
        var title = $"Payment required — {notification.DaysRemaining} {dayWord} remaining";
        var baseUrl = _emailSettings.Templates.BaseUrl;
        // Dedup key: one reminder per (org, gracePeriodEndsAt, daysRemaining).
        var dedupKey = $"billing.grace_period_reminder:{notification.OrganizationId}:{notification.GracePeriodEndsAt.Ticks}:{notification.DaysRemaining}";

        // With an empty admin list nothing is sent and nothing is logged. The dedup key uses the
        // end date's Ticks, so moving the end date yields a new key even when DaysRemaining is the
        // same. The same key string is passed for every admin.
        foreach (var admin in admins)
        {
            try
            {
                // The in-app notification comes before the email; if this Send throws, that admin
                // gets no email and only the error is logged.
                await _sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.grace_period_reminder",
                    Title: title,
                    Message: $"Update your payment method before {dateStr} to avoid being downgraded to the Free plan.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey), cancellationToken);

                // The email link is absolute (baseUrl plus path), while the in-app ActionUrl above
                // stays relative.
                var model = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: title,
                    Message: $"Your payment is still overdue. You have {notification.DaysRemaining} {dayWord} remaining (until {dateStr}) to update your payment method.",
                    ActionUrl: baseUrl + "/settings/billing",
                    ActionText: "Update Payment Method",
                    ProjectName: null,
                    UnsubscribeUrl: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone);

                var html = await _emailTemplateService.RenderTemplateAsync("billing.grace_period_reminder", model, cancellationToken);

                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: title,
                    HtmlBody: html), cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send grace period reminder to user {UserId}", admin.UserId);
            }
        }
    }

    /// <summary>
    /// Selects Owner and Admin members of the organization without change tracking. When Name is
    /// null, the display name falls back to the text before '@' in the email, and to the whole
    /// email if it has no '@'.
    /// </summary>
    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        return await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId &&
                        (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(
                m.UserId,
                m.User!.Email,
                m.User.Name ?? m.User.Email.Split('@')[0],
                m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }
}
