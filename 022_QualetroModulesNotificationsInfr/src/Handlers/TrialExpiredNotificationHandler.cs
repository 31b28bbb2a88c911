/*
 * Tells an organization's owners and admins that its trial has expired, in response to a billing
 * event published through MediatR. It loads those members from the identity database once, then
 * builds the subject, the tier text and a deduplication key before looping. For each admin it
 * sends an in-app notification command through ISender, then renders the email template and sends
 * the email. Each admin gets its own try/catch, so one failure is logged and the loop moves on to
 * the next admin; no exception reaches the publisher.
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

public class TrialExpiredNotificationHandler : INotificationHandler<TrialExpiredEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<TrialExpiredNotificationHandler> _logger;

    public TrialExpiredNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<TrialExpiredNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        // The options value is read once at construction, and its template BaseUrl is what turns
        // relative paths into absolute links in the email.
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(TrialExpiredEvent notification, CancellationToken cancellationToken)
    {
        // If the organization has no Owner or Admin members, the list is empty and the handler
        // sends nothing.
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        // ToString on the tier enum gives its member name, so a tier T yields the subject "Your T
        // trial has ended".
        var tierName = notification.TrialTier.ToString();
        var subject = $"Your {tierName} trial has ended";
        var baseUrl = _emailSettings.Templates.BaseUrl;

        // The key holds only the organization id, so every admin's command carries the same value;
        // organization 42 gives "billing.trial_expired:42".
        var dedupKey = $"billing.trial_expired:{notification.OrganizationId}";

        foreach (var admin in admins)
        {
            try
            {
                // The in-app notification is sent before the email, so if this command throws,
                // that admin's email is skipped. Its ActionUrl stays relative, while the email
                // link below is prefixed with baseUrl.
                await _sender.Send(new Application.Commands.CreateNotification.CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.trial_expired",
                    Title: subject,
                    Message: "Your account has been moved to the Free plan. Subscribe to regain premium features.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey
                ), cancellationToken);

                // CreatedAt is the current UTC time, and the recipient's preferred time zone is
                // passed alongside it so the template can render it.
                var templateModel = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: subject,
                    Message: $"Your {tierName} trial has ended and your organization has been moved to the Free plan.",
                    ActionUrl: $"{baseUrl}/settings/billing",
                    ActionText: "View Plans",
                    ProjectName: null,
                    UnsubscribeUrl: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone);

                // The template key is the same string as the notification Type.
                var htmlContent = await _emailTemplateService.RenderTemplateAsync(
                    "billing.trial_expired", templateModel, cancellationToken);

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
                _logger.LogError(ex, "Failed to send trial expired notification to user {UserId}", admin.UserId);
            }
        }
    }

    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        return await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId && (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(m.UserId, m.User.Email, m.User.Name ?? m.User.Email.Split('@')[0], m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }
}
