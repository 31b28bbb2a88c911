/*
 * Marks one notification as read for its owning user and publishes an unread-count event only when
 * the row actually changed from unread to read. The notification is matched by public id and user
 * id. After saving, the user's public id is read from the identity context, and the user's
 * remaining unread total is counted and published.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Notifications.Application.Commands.MarkNotificationAsRead;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Events;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class MarkNotificationAsReadCommandHandler : ICommandHandler<MarkNotificationAsReadCommand>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly IdentityDbContext _identityDbContext;
    private readonly IPublisher _publisher;

    public MarkNotificationAsReadCommandHandler(NotificationsDbContext dbContext, IdentityDbContext identityDbContext, IPublisher publisher)
    {
        _dbContext = dbContext;
        _identityDbContext = identityDbContext;
        _publisher = publisher;
    }

    public async Task Handle(MarkNotificationAsReadCommand request, CancellationToken cancellationToken)
    {
        // The user id filter makes another user's notification indistinguishable from a missing
        // one: both throw NotFoundException. There is no organization filter here.
        var notification = await _dbContext.Notifications
            .FirstOrDefaultAsync(n => n.PublicId == request.NotificationPublicId && n.UserId == request.UserId, cancellationToken);

        if (notification == null)
            throw new NotFoundException($"Notification {request.NotificationPublicId} not found.", "NOTIFICATION_NOT_FOUND");

        // Only publish the unread-count change when this call actually transitions an unread
        // row to read. Double-clicks and bulk polls would otherwise inflate the event count.
        var wasUnread = !notification.IsRead;

        // MarkAsRead and the save run even when the notification was already read. The wasUnread
        // flag is taken before this call because afterwards IsRead no longer shows the prior
        // state.
        notification.MarkAsRead();
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (!wasUnread)
            return;

        var userPublicId = await _identityDbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == request.UserId)
            .Select(u => u.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing user yields Guid.Empty from the Guid projection, and the event is skipped.
        if (userPublicId == Guid.Empty)
            return;

        // This counts across all organizations and runs after the save, so the notification just
        // marked is no longer included.
        var unreadCount = await _dbContext.Notifications
            .CountAsync(n => n.UserId == request.UserId && !n.IsRead, cancellationToken);

        await _publisher.Publish(
            new NotificationUnreadCountChangedEvent(userPublicId, unreadCount),
            cancellationToken);
    }
}
