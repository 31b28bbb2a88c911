using Qualetro.Shared.Events;
using Qualetro.Shared.Events.Topics;

namespace Qualetro.Modules.Notifications.Domain.Events;

/// <summary>
/// Integration event raised when the unread notification count for a user changes
/// </summary>
/// <param name="UserPublicId">User's public ID</param>
/// <param name="NewUnreadCount">Current unread count</param>
[IntegrationTopic(PlatformTopics.NotificationUnreadCountChanged)]
public record NotificationUnreadCountChangedEvent(Guid UserPublicId, int NewUnreadCount) : IntegrationEvent;
