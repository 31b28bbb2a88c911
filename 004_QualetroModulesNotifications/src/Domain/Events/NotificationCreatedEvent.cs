using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.Events;
using Qualetro.Shared.Events.Topics;

namespace Qualetro.Modules.Notifications.Domain.Events;

/// <summary>
/// Integration event raised when a notification is created
/// </summary>
/// <param name="UserPublicId">Target user's public ID</param>
/// <param name="Notification">The created notification</param>
/// <param name="NewUnreadCount">Current unread count for the user after creation</param>
[IntegrationTopic(PlatformTopics.NotificationCreated)]
public record NotificationCreatedEvent(Guid UserPublicId, NotificationDto Notification, int NewUnreadCount) : IntegrationEvent;
