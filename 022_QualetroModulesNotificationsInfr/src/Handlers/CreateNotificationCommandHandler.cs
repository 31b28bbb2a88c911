/*
 * Creates a notification for a user, deduplicated on the (user, DedupKey) pair, then publishes a
 * NotificationCreatedEvent with the user's public id and current unread count. A non-null DedupKey
 * is checked twice: by a read before inserting, and by catching a unique-constraint failure on
 * save, which covers two requests that both pass the first check. The user's public id is read
 * from the Identity module's context, while notifications live in this module's context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Events;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using IdentityDbContext = Qualetro.Modules.Identity.Infrastructure.Data.IdentityDbContext;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class CreateNotificationCommandHandler : ICommandHandler<CreateNotificationCommand, NotificationDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly IdentityDbContext _identityDbContext;
    private readonly IPublisher _publisher;

    public CreateNotificationCommandHandler(
        NotificationsDbContext dbContext,
        IdentityDbContext identityDbContext,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _identityDbContext = identityDbContext;
        _publisher = publisher;
    }

    public async Task<NotificationDto> Handle(CreateNotificationCommand request, CancellationToken cancellationToken)
    {
        // Dedup: if a notification for this (user, dedupKey) already exists, return it
        if (request.DedupKey is not null)
        {
            // The read is untracked because a match is only mapped to a DTO; a repeat request with
            // the same key returns that notification and publishes no event.
            var existing = await _dbContext.Notifications
                .AsNoTracking()
                .FirstOrDefaultAsync(n => n.UserId == request.UserId && n.DedupKey == request.DedupKey, cancellationToken);
            if (existing is not null)
                return ToDto(existing);
        }

        var notification = Notification.Create(
            request.UserId,
            request.OrganizationId,
            request.Type,
            request.Title,
            request.Message,
            request.ActionUrl,
            request.RelatedProjectId,
            request.RelatedProjectName,
            request.DedupKey);

        _dbContext.Notifications.Add(notification);

        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (request.DedupKey is not null && IsUniqueConstraintViolation(ex))
        {
            // Lost a race on the (user, dedupKey) uniqueness — return the winner.
            _dbContext.Entry(notification).State = EntityState.Detached;
            // The failed insert was detached just above, so it stays out of any later save on this
            // context; if no winner is found, the original exception is rethrown.
            var existing = await _dbContext.Notifications
                .AsNoTracking()
                .FirstOrDefaultAsync(n => n.UserId == request.UserId && n.DedupKey == request.DedupKey, cancellationToken);
            if (existing is null) throw;
            return ToDto(existing);
        }

        var notificationDto = ToDto(notification);

        // Publish event with the user's current unread count
        var userPublicId = await _identityDbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == request.UserId)
            .Select(u => u.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // Guid.Empty means no user row matched the id, so the notification is kept but no event is
        // published.
        if (userPublicId != Guid.Empty)
        {
            // The count runs after the save, so it includes the new notification if it is unread.
            var unreadCount = await _dbContext.Notifications
                .CountAsync(n => n.UserId == request.UserId && !n.IsRead, cancellationToken);

            await _publisher.Publish(
                new NotificationCreatedEvent(userPublicId, notificationDto, unreadCount),
                cancellationToken);
        }

        return notificationDto;
    }

    private static NotificationDto ToDto(Notification notification) => new(
        notification.PublicId,
        notification.Type,
        notification.Title,
        notification.Message,
        notification.ActionUrl,
        notification.RelatedProjectName,
        notification.IsRead,
        notification.CreatedAt);

    /// <summary>
    /// Detection goes by the inner exception's message text: any message containing "unique" or
    /// "duplicate", in any case, counts, and a null inner exception gives false.
    /// </summary>
    private static bool IsUniqueConstraintViolation(DbUpdateException ex) =>
        ex.InnerException?.Message.Contains("unique", StringComparison.OrdinalIgnoreCase) == true
        || ex.InnerException?.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase) == true;
}
