namespace Qualetro.Modules.Notifications.Contracts.Dtos;

/// <summary>
/// One in-app notification; Id is the notification's public id and ProjectName the related
/// project's stored display name.
/// </summary>
public record NotificationDto(
    Guid Id,
    string Type,
    string Title,
    string? Message,
    string? ActionUrl,
    string? ProjectName,
    bool IsRead,
    DateTime CreatedAt);

/// <summary>
/// TotalCount counts every matching notification and UnreadCount every unread one of the user in
/// the organization, so both can exceed Items.Count.
/// </summary>
public record NotificationListDto(
    IReadOnlyList<NotificationDto> Items,
    int TotalCount,
    int UnreadCount);
