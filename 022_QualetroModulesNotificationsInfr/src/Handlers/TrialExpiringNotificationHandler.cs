/*
 * Notifies every owner and admin of an organization that its trial is about to end, once in the
 * app and once by email. Handle loads the recipients through GetOrgAdminsAsync, then builds the
 * title, messages and dedup key a single time. It then loops over the recipients: each one gets a
 * CreateNotificationCommand sent through MediatR, followed by a rendered template handed to the
 * email service. A failure for one recipient is logged and the loop moves on to the next.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Billing.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Services;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class TrialExpiringNotificationHandler(
    IdentityDbContext identityDbContext,
    ISender sender,
    IEmailService emailService,
    IEmailTemplateService emailTemplateService,
    IOptions<EmailSettings> emailSettings,
    ILogger<TrialExpiringNotificationHandler> logger) : INotificationHandler<TrialExpiringEvent>
{
    /// <summary>
    /// Read once at construction. Only Templates.BaseUrl is used, as the prefix for absolute email
    /// links.
    /// </summary>
    private readonly EmailSettings _emailSettings = emailSettings.Value;

    public async Task Handle(TrialExpiringEvent notification, CancellationToken cancellationToken)
    {
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        var expiresStr = notification.ExpiresAt.ToString("MMM d, yyyy");
        // The singular is used only for exactly 1, so a count of 2 gives "days".
        var daysStr = notification.DaysRemaining == 1 ? "day" : "days";
        // Zero and negative counts both take the "today" wording. A count of 3 gives "Your trial
        // expires in 3 days".
        var title = notification.DaysRemaining > 0
            ? $"Your trial expires in {notification.DaysRemaining} {daysStr}"
            : "Your trial expires today";
        var message = notification.DaysRemaining > 0
            ? $"Your trial ends in {notification.DaysRemaining} {daysStr} (on {expiresStr})."
            : $"Your trial ends today ({expiresStr}).";
        var baseUrl = _emailSettings.Templates.BaseUrl;
        // Built from the organization, the expiry instant in ticks and the days remaining. Each
        // countdown step of one trial therefore gets its own key, while a repeat of the same event
        // yields the same key. Every admin receives this one key, with UserId passed separately.
        var dedupKey = $"billing.trial_expiring:{notification.OrganizationId}:{notification.ExpiresAt.Ticks}:{notification.DaysRemaining}";

        foreach (var admin in admins)
        {
            try
            {
                // The in-app text urges subscribing and links to a relative path. The email below
                // instead uses the end-date message and an absolute link.
                await sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.trial_expiring",
                    Title: title,
                    Message: $"Subscribe before {expiresStr} to keep your features.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey), cancellationToken);

                var model = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: title,
                    Message: message,
                    ActionUrl: $"{baseUrl}/settings/billing",
                    ActionText: "Subscribe Now",
                    ProjectName: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone);

                var html = await emailTemplateService.RenderTemplateAsync(
                    "billing.trial_expiring", model, cancellationToken);

                // This runs after the in-app command, so a render or send failure here comes after
                // that command has already been sent.
                await emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: title,
                    HtmlBody: html), cancellationToken);
            }
            catch (Exception ex)
            {
                // Catching per recipient keeps one failing admin from stopping delivery to the
                // others.
                logger.LogError(ex, "Failed to send trial expiring notification to user {UserId}", admin.UserId);
            }
        }
    }

    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        // This is an untracked read of Owner and Admin members of the organization. When a user's
        // name is null, the part of the email before the first '@' is used instead. With no
        // matching members the list is empty and Handle sends nothing.
        return await identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId
                        && (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner
                            || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(
                m.UserId,
                m.User.Email,
                m.User.Name ?? m.User.Email.Split('@')[0],
                m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }
}
