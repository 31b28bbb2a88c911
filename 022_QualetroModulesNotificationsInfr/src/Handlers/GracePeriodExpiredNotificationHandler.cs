/*
 * Reacts to a grace-period-expired event by looking up the organization's owners and admins. For
 * each of them it sends an in-app notification through MediatR and an HTML email rendered from a
 * template. GetOrgAdminsAsync supplies the recipient list. Handle builds one dedup key that every
 * recipient shares. Each recipient is processed in its own try block, so one failure is logged
 * without stopping the rest.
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
/// Handles GracePeriodExpiredEvent by creating in-app notifications and sending emails to all org admins/owners.
/// </summary>
public class GracePeriodExpiredNotificationHandler : INotificationHandler<GracePeriodExpiredEvent>
{
    /// <summary>
    /// Used only to look up recipients; the handler never writes to it.
    /// </summary>
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<GracePeriodExpiredNotificationHandler> _logger;

    public GracePeriodExpiredNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<GracePeriodExpiredNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        // Settings are read once here, so BaseUrl stays fixed for the lifetime of this handler
        // instance.
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(GracePeriodExpiredEvent notification, CancellationToken cancellationToken)
    {
        // An organization with no owners or admins yields an empty list, and the handler then
        // returns without sending or logging anything.
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);
        var baseUrl = _emailSettings.Templates.BaseUrl;
        // Built from the organization id and the grace end time in ticks, so a redelivered event
        // for the same org and end time produces the same key; for example, org 42 gives
        // "billing.grace_period_expired:42:<ticks>".
        var dedupKey = $"billing.grace_period_expired:{notification.OrganizationId}:{notification.GracePeriodEndsAt.Ticks}";

        foreach (var admin in admins)
        {
            try
            {
                // The in-app notification is sent before the email, so if rendering or sending the
                // email later throws, the notification already created stays in place.
                await _sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.grace_period_expired",
                    Title: "Grace period ended",
                    Message: "Your grace period has ended. Your organization will be downgraded to the Free plan.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey
                ), cancellationToken);

                var templateModel = new EmailTemplateModel(
                    UserName: admin.Name,
                    Title: "Grace period ended",
                    Message: "Your 7-day grace period has ended and your organization has been downgraded to the Free plan.",
                    ActionUrl: $"{baseUrl}/settings/billing",
                    ActionText: "Resubscribe Now",
                    ProjectName: null,
                    CreatedAt: DateTime.UtcNow,
                    BaseUrl: baseUrl,
                    RecipientTimeZone: admin.PreferredTimeZone
                );

                var htmlBody = await _emailTemplateService.RenderTemplateAsync("billing.grace_period_expired", templateModel, cancellationToken);
                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: "Grace period ended — account downgraded",
                    HtmlBody: htmlBody
                ), cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception for this admin, whether from the notification command, template
                // rendering or email delivery, is logged with the user id, and the loop moves on
                // to the next admin.
                _logger.LogError(ex, "Failed to send grace period expired notification to user {UserId}", admin.UserId);
            }
        }
    }

    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        // AsNoTracking is used because the rows are only projected into records and never updated.
        // Members with the Owner or Admin role qualify, and all other roles are excluded.
        return await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId && (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(m.UserId, m.User.Email, m.User.Name ?? m.User.Email.Split('@')[0], m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }
}

/// <summary>
/// Internal recipient record used by both handlers in this namespace, carrying a display name that
/// has already been resolved with the email fallback.
/// </summary>
internal record OrgAdminInfo(long UserId, string Email, string Name, string PreferredTimeZone);
