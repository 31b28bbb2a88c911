using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Represents an in-app notification for a user
/// </summary>
public class Notification : AuditableEntity, ITenantEntity
{
    /// <summary>User receiving the notification</summary>
    public long UserId { get; private set; }

    /// <summary>Organization context for the notification</summary>
    public long OrganizationId { get; private set; }

    /// <summary>Notification type (e.g., "test_failed", "version_published")</summary>
    public string Type { get; private set; } = string.Empty;

    /// <summary>Notification title</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>Detailed notification message</summary>
    public string? Message { get; private set; }

    /// <summary>Deep link path for navigation (e.g., "/projects/123/tests/456")</summary>
    public string? ActionUrl { get; private set; }

    /// <summary>Related project ID for filtering and metadata</summary>
    public long? RelatedProjectId { get; private set; }

    /// <summary>Project name stored for display (avoids cross-module query)</summary>
    public string? RelatedProjectName { get; private set; }

    /// <summary>Deduplication key to prevent duplicate spikes notifications</summary>
    public string? DedupKey { get; private set; }

    /// <summary>Whether the notification has been read</summary>
    public bool IsRead { get; private set; }

    /// <summary>When the notification was marked as read</summary>
    public DateTime? ReadAt { get; private set; }

    // Private constructor for EF Core
    private Notification() { }

    /// <summary>
    /// Factory method to create a new notification
    /// </summary>
    public static Notification Create(
        long userId,
        long organizationId,
        string type,
        string title,
        string? message = null,
        string? actionUrl = null,
        long? relatedProjectId = null,
        string? relatedProjectName = null,
        string? dedupKey = null)
    {
        // Only type and title are checked; user and organization ids are not validated here, and
        // type is not checked against NotificationType.All.
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        return new Notification
        {
            UserId = userId,
            OrganizationId = organizationId,
            Type = type,
            Title = Truncate(title, TitleMaxLength),
            Message = Truncate(message, MessageMaxLength),
            ActionUrl = actionUrl,
            RelatedProjectId = relatedProjectId,
            RelatedProjectName = relatedProjectName,
            DedupKey = dedupKey,
            IsRead = false
        };
    }

    /// <summary>
    /// The title and message limits are applied by truncating, never by rejecting the input.
    /// </summary>
    public const int TitleMaxLength = 255;
    public const int MessageMaxLength = 2000;

    /// <summary>
    /// Null and in-limit values pass through unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
        => value is null || value.Length <= maxLength
            ? value
            : string.Concat(value.AsSpan(0, maxLength - 1), "…");

    /// <summary>
    /// Marks the notification as read
    /// </summary>
    public void MarkAsRead()
    {
        // The guard keeps the first read time when this is called again.
        if (!IsRead)
        {
            IsRead = true;
            ReadAt = DateTime.UtcNow;
        }
    }
}
