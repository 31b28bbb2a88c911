/*
 * Holds one buffered notification for a user in an organization until it is handled. Create
 * validates the ids and required text and always starts the entry unprocessed. MarkProcessed then
 * sets IsProcessed and stamps ProcessedAt in UTC, so the two fields record whether and when the
 * entry was handled.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Buffered notification entry waiting to be flushed in the next email digest.
/// </summary>
public class EmailDigestEntry : AuditableEntity, ITenantEntity
{
    public long UserId { get; private set; }
    public long OrganizationId { get; private set; }
    public string Category { get; private set; } = null!;
    public string EventType { get; private set; } = null!;
    public string Title { get; private set; } = null!;
    public string? Message { get; private set; }
    public string? ActionUrl { get; private set; }
    public string ActorUserName { get; private set; } = null!;
    public bool IsProcessed { get; private set; }
    public DateTime? ProcessedAt { get; private set; }

    /// <summary>
    /// Private and parameterless, so callers can only build instances through Create.
    /// </summary>
    private EmailDigestEntry() { }

    public static EmailDigestEntry Create(
        long userId,
        long organizationId,
        string category,
        string eventType,
        string title,
        string? message,
        string? actionUrl,
        string actorUserName)
    {
        // Zero or negative ids are rejected; for example, userId 0 throws an ArgumentException
        // naming userId.
        if (userId <= 0)
            throw new ArgumentException("User ID must be positive.", nameof(userId));
        if (organizationId <= 0)
            throw new ArgumentException("Organization ID must be positive.", nameof(organizationId));

        // Message and actionUrl may be null and are stored as given, with no trimming or length
        // limit.
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(actorUserName);

        return new EmailDigestEntry
        {
            UserId = userId,
            OrganizationId = organizationId,
            Category = category,
            EventType = eventType,
            Title = title,
            Message = message,
            ActionUrl = actionUrl,
            ActorUserName = actorUserName,
            IsProcessed = false
        };
    }

    /// <summary>
    /// Nothing guards this: calling it again moves ProcessedAt to the later time.
    /// </summary>
    public void MarkProcessed()
    {
        IsProcessed = true;
        ProcessedAt = DateTime.UtcNow;
    }
}
