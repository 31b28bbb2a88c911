using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Queries.GetNotifications;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// A page of the user's in-app notifications in one organization, newest first. TotalCount counts
/// the filtered list (unread only when asked); UnreadCount always counts every unread notification
/// of the user in that organization.
/// </summary>
public class GetNotificationsQueryHandler : IQueryHandler<GetNotificationsQuery, NotificationListDto>
{
    private readonly NotificationsDbContext _dbContext;

    public GetNotificationsQueryHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<NotificationListDto> Handle(GetNotificationsQuery request, CancellationToken cancellationToken)
    {
        var mine = _dbContext.Notifications
            .AsNoTracking()
            .Where(n => n.UserId == request.UserId && n.OrganizationId == request.OrganizationId);

        // filtered is built on mine, so both counts below share the user and organization filter.
        var filtered = request.UnreadOnly ? mine.Where(n => !n.IsRead) : mine;

        var totalCount = await filtered.CountAsync(cancellationToken);
        // When only unread items were asked for, filtered already is the unread set, so its count
        // is reused instead of querying again.
        var unreadCount = request.UnreadOnly
            ? totalCount
            : await mine.CountAsync(n => !n.IsRead, cancellationToken);

        // Id breaks ties between equal CreatedAt values so paging is stable. A negative Skip
        // becomes 0; Take is clamped to 1..100, so 0 gives 1 and 500 gives 100.
        var items = await filtered
            .OrderByDescending(n => n.CreatedAt)
            .ThenByDescending(n => n.Id)
            .Skip(Math.Max(0, request.Skip))
            .Take(Math.Clamp(request.Take, 1, 100))
            .Select(n => new NotificationDto(
                n.PublicId,
                n.Type,
                n.Title,
                n.Message,
                n.ActionUrl,
                n.RelatedProjectName,
                n.IsRead,
                n.CreatedAt))
            .ToListAsync(cancellationToken);

        return new NotificationListDto(items, totalCount, unreadCount);
    }
}
