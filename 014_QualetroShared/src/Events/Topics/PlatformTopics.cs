namespace Qualetro.Shared.Events.Topics;

/// <summary>
/// Names of the platform topics that integration events are published on.
/// </summary>
public static class PlatformTopics
{
    public const string NotificationCreated = "notifications.created";
    public const string NotificationUnreadCountChanged = "notifications.unread-count-changed";
}
