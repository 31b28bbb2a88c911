/*
 * Reacts to a subscription-canceled event by telling every owner and admin of the organization
 * that it has moved to the Free plan. It notifies them both in-app, through a MediatR command, and
 * by templated HTML email. Recipients come from GetOrgAdminsAsync, which returns the OrgAdminInfo
 * records declared next to the grace period handler. Each recipient is handled in a separate try
 * block, so a failed send is logged and the remaining ones still go out.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Services;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Handles SubscriptionCanceledEvent by creating in-app notifications and sending emails to all org admins/owners.
/// </summary>
public class SubscriptionDowngradedNotificationHandler : INotificationHandler<SubscriptionCanceledEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    /// <summary>
    /// Taken from IOptions once in the constructor; only Templates.BaseUrl is used.
    /// </summary>
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<SubscriptionDowngradedNotificationHandler> _logger;

    public SubscriptionDowngradedNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<SubscriptionDowngradedNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(SubscriptionCanceledEvent notification, CancellationToken cancellationToken)
    {
        // If no members match, the loop never runs and nothing is sent.
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        var baseUrl = _emailSettings.Templates.BaseUrl;
        // Keyed on the subscription id rather than a timestamp, so every admin and any redelivery
        // of the same cancellation share one key; for example, org 42 with subscription id "sub_1"
        // gives "billing.downgraded:42:sub_1".
        var dedupKey = $"billing.downgraded:{notification.OrganizationId}:{notification.StripeSubscriptionId}";

        foreach (var admin in admins)
        {
            try
            {
                await _sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.downgraded",
                    Title: "Subscription canceled",
                    Message: $"Your organization has been downgraded from {notification.PreviousPlanTier} to the Free plan. Existing data is preserved in read-only mode.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey
                ), cancellationToken);

                // Carries the same news as the in-app notification, but with an absolute action
                // link and the admin's stored time zone passed to the template.
                var templateModel = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: "Your organization has been downgraded",
                    Message: $"Your {notification.PreviousPlanTier} subscription has been canceled and your account has been downgraded to the Free plan.",
                    ActionUrl: $"{baseUrl}/settings/billing",
                    ActionText: "View Plans",
                    ProjectName: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone
                );

                var htmlBody = await _emailTemplateService.RenderTemplateAsync("billing.downgraded", templateModel, cancellationToken);
                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: "Your organization has been downgraded",
                    HtmlBody: htmlBody
                ), cancellationToken);
            }
            catch (Exception ex)
            {
                // Catching per admin keeps one bad address or rendering failure from stopping the
                // loop, and an in-app notification already sent to this admin is not rolled back.
                _logger.LogError(ex, "Failed to send downgrade notification to user {UserId}", admin.UserId);
            }
        }
    }

    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        // Same recipient query as in the grace period handler: read-only and filtered to the
        // organization's Owner or Admin members. The display name falls back to the part of the
        // email before the '@' when Name is null.
        return await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId && (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(m.UserId, m.User.Email, m.User.Name ?? m.User.Email.Split('@')[0], m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }
}
