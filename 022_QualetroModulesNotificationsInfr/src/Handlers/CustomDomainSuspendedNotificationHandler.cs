using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Tells the org's owner/admins that their custom docs domain was taken down because the
/// plan no longer includes custom domains (<see cref="CustomDomainSuspendedEvent"/>). Without
/// this they'd only find out when "our docs went 404". Deduped per portal + domain.
/// </summary>
public sealed class CustomDomainSuspendedNotificationHandler
    : INotificationHandler<CustomDomainSuspendedEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly ILogger<CustomDomainSuspendedNotificationHandler> _logger;

    public CustomDomainSuspendedNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        ILogger<CustomDomainSuspendedNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(CustomDomainSuspendedEvent notification, CancellationToken cancellationToken)
    {
        // Only Owner and Admin members are notified; if the organization has none, the loop does
        // nothing and no error is raised.
        var recipients = await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Where(m => m.OrganizationId == notification.OrganizationId
                     && (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner
                      || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => m.UserId)
            .ToListAsync(cancellationToken);

        // One notification per portal per suspended domain, regardless of how often the sweep
        // re-runs or how many times the event is published.
        var dedupKey = $"portal.custom_domain_suspended:{notification.DocumentationPublicId}:{notification.CustomDomain}";

        // Each recipient is sent separately and a failure is logged rather than rethrown, so one
        // failing user does not stop the others or fail the event publisher.
        foreach (var userId in recipients)
        {
            try
            {
                // Every recipient gets the same DedupKey, so deduplication depends on
                // CreateNotificationCommand scoping the key by user; otherwise only the first
                // member would receive it.
                await _sender.Send(new CreateNotificationCommand(
                    UserId: userId,
                    OrganizationId: notification.OrganizationId,
                    Type: "portal.custom_domain_suspended",
                    Title: "Your custom domain was deactivated",
                    Message: $"Your documentation portal's custom domain {notification.CustomDomain} was deactivated because your plan no longer includes custom domains. Upgrade to Pro to restore it.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey), cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to send custom-domain-suspended notification to user {UserId}",
                    userId);
            }
        }
    }
}
