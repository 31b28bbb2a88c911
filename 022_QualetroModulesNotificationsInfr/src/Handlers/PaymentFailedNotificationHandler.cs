/*
 * Reacts to a failed subscription payment event by telling each owner or admin of the
 * organization, in-app and by email. Handle loads the recipients via GetOrgAdminsAsync. For each
 * admin it sends a CreateNotificationCommand through MediatR, renders the payment_failed template
 * and emails the HTML. Each admin's steps run inside their own try/catch, so a failure is logged
 * and the loop moves on to the next admin.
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
/// Sends in-app notifications and emails to all org admins/owners when a subscription payment fails.
/// </summary>
public class PaymentFailedNotificationHandler : INotificationHandler<SubscriptionPaymentFailedEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    /// <summary>
    /// Taken from IOptions once at construction; only Templates.BaseUrl is used, for the absolute
    /// email link and the template's BaseUrl.
    /// </summary>
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<PaymentFailedNotificationHandler> _logger;

    public PaymentFailedNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<PaymentFailedNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(SubscriptionPaymentFailedEvent notification, CancellationToken cancellationToken)
    {
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        var baseUrl = _emailSettings.Templates.BaseUrl;
        // Dedup key: one payment_failed per (org, invoice).
        var dedupKey = $"billing.payment_failed:{notification.OrganizationId}:{notification.InvoiceId}";

        // The same dedup key string is passed for every admin in the loop. An empty admin list
        // sends nothing and logs nothing.
        foreach (var admin in admins)
        {
            try
            {
                // The seven-day window is fixed text here and does not come from the event. The
                // notification is sent before the email, so if this Send throws, that admin gets
                // no email.
                await _sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.payment_failed",
                    Title: "Payment failed",
                    Message: "Your subscription payment has failed. You have 7 days to update your payment method before your account is downgraded.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey), cancellationToken);

                // ActionUrl is made absolute with baseUrl for the email; ProjectName and
                // UnsubscribeUrl are null for this billing message.
                var model = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: "Payment failed",
                    Message: "You have 7 days to update your payment method before your organization is downgraded to the Free plan.",
                    ActionUrl: baseUrl + "/settings/billing",
                    ActionText: "Update Payment Method",
                    ProjectName: null,
                    UnsubscribeUrl: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone);

                var html = await _emailTemplateService.RenderTemplateAsync("billing.payment_failed", model, cancellationToken);

                // The subject line differs from the "Payment failed" title that the rendered
                // template receives.
                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: "Action required: payment failed",
                    HtmlBody: html), cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send payment failed notification to user {UserId}", admin.UserId);
            }
        }
    }

    /// <summary>
    /// Uses the same query as the grace-period handler: Owner and Admin members of the
    /// organization, read without tracking, with the name falling back to the part of the email
    /// before '@'.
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
