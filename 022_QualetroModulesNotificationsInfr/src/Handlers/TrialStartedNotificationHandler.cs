/*
 * Greets every owner and admin of an organization when its trial starts, both in the app and by
 * email. Recipients come from GetOrgAdminsAsync, and the subject, tier name and end date are built
 * once. Each recipient then gets a CreateNotificationCommand through MediatR, followed by a
 * rendered template passed to the email service. A failure for one recipient is logged and the
 * loop continues. No dedup key is passed with the command.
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

public class TrialStartedNotificationHandler(
    IdentityDbContext identityDbContext,
    ISender sender,
    IEmailService emailService,
    IEmailTemplateService emailTemplateService,
    IOptions<EmailSettings> emailSettings,
    ILogger<TrialStartedNotificationHandler> logger) : INotificationHandler<TrialStartedEvent>
{
    private readonly EmailSettings _emailSettings = emailSettings.Value;

    public async Task Handle(TrialStartedEvent notification, CancellationToken cancellationToken)
    {
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        // The tier's ToString text is used verbatim in the subject, title and both messages.
        var tierName = notification.TrialTier.ToString();
        // The format gives a month abbreviation, an unpadded day and a four-digit year, following
        // the current thread culture.
        var expiresStr = notification.ExpiresAt.ToString("MMM d, yyyy");
        var subject = $"Welcome to your {tierName} trial!";
        var baseUrl = _emailSettings.Templates.BaseUrl;

        foreach (var admin in admins)
        {
            try
            {
                // The "14 days" wording is literal text. Only the end date comes from the event.
                await sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.trial_started",
                    Title: $"Your {tierName} trial has started",
                    Message: $"You have 14 days to explore all {tierName} features. Your trial ends on {expiresStr}.",
                    ActionUrl: "/settings/billing"), cancellationToken);

                // The email title reuses the welcome subject, and its link is absolute, built on
                // the configured base URL.
                var model = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: subject,
                    Message: $"Your 14-day {tierName} trial is now active. You have full access until {expiresStr}.",
                    ActionUrl: $"{baseUrl}/settings/billing",
                    ActionText: "View Your Plan",
                    ProjectName: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone);

                var html = await emailTemplateService.RenderTemplateAsync(
                    "billing.trial_started", model, cancellationToken);

                await emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: subject,
                    HtmlBody: html), cancellationToken);
            }
            catch (Exception ex)
            {
                // Catching per recipient keeps one failing admin from stopping delivery to the
                // others.
                logger.LogError(ex, "Failed to send trial started notification to user {UserId}", admin.UserId);
            }
        }
    }

    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        // This is the same untracked query as the expiring handler: Owner and Admin members of the
        // organization, with a null name falling back to the part of the email before '@'.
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
