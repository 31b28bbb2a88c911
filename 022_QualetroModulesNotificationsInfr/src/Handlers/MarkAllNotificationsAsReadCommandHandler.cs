/*
 * Marks all of a user's unread notifications in one organization as read with a single bulk
 * database update. When at least one row changed, it looks up the user's public id in the identity
 * context. It then counts the user's remaining unread notifications and publishes one unread-count
 * event for the whole batch.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Application.Commands.MarkAllNotificationsAsRead;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Events;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class MarkAllNotificationsAsReadCommandHandler : ICommandHandler<MarkAllNotificationsAsReadCommand>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly IdentityDbContext _identityDbContext;
    private readonly IPublisher _publisher;

    public MarkAllNotificationsAsReadCommandHandler(NotificationsDbContext dbContext, IdentityDbContext identityDbContext, IPublisher publisher)
    {
        _dbContext = dbContext;
        _identityDbContext = identityDbContext;
        _publisher = publisher;
    }

    public async Task Handle(MarkAllNotificationsAsReadCommand request, CancellationToken cancellationToken)
    {
        // ExecuteUpdateAsync runs one UPDATE statement without loading entities, so Notification
        // instances already tracked by this context keep their old IsRead values. It returns the
        // number of rows changed.
        var updated = await _dbContext.Notifications
            .Where(n => n.UserId == request.UserId && n.OrganizationId == request.OrganizationId && !n.IsRead)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(n => n.IsRead, true)
                .SetProperty(n => n.ReadAt, DateTime.UtcNow), cancellationToken);

        // Zero means nothing was unread in this organization, so no event is published.
        if (updated == 0)
            return;

        // Single publish after the bulk update — the count change is effectively one delta.
        // The user's PublicId is read from the identity module's DbContext.
        var userPublicId = await _identityDbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == request.UserId)
            .Select(u => u.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // FirstOrDefaultAsync on a Guid projection returns Guid.Empty when no user row matches. In
        // that case no event is sent.
        if (userPublicId == Guid.Empty)
            return;

        // The count ignores OrganizationId, so the published figure covers unread notifications
        // across all of the user's organizations. It runs after the update, so the rows changed
        // above are already excluded.
        var unreadCount = await _dbContext.Notifications
            .CountAsync(n => n.UserId == request.UserId && !n.IsRead, cancellationToken);

        await _publisher.Publish(
            new NotificationUnreadCountChangedEvent(userPublicId, unreadCount),
            cancellationToken);
    }
}
