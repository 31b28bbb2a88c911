/*
 * Stores an address that should not be mailed again, with its reason, delivery status and an
 * optional message id. DetectedAt is stamped in UTC when the record is created.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Records a permanently failed or bounced email address to avoid re-sending.
/// </summary>
public class EmailSuppression : AuditableEntity
{
    public string Email { get; private set; } = null!;
    public string Reason { get; private set; } = null!;
    public string DeliveryStatus { get; private set; } = null!;
    public string? MessageId { get; private set; }
    public DateTime DetectedAt { get; private set; }

    private EmailSuppression() { }

    public static EmailSuppression Create(
        string email,
        string reason,
        string deliveryStatus,
        string? messageId = null)
    {
        // Whitespace-only values are rejected here, before any trimming happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        ArgumentException.ThrowIfNullOrWhiteSpace(deliveryStatus);

        return new EmailSuppression
        {
            Email = email.Trim().ToLowerInvariant(),
            Reason = reason,
            DeliveryStatus = deliveryStatus,
            MessageId = messageId,
            DetectedAt = DateTime.UtcNow
        };
    }
}
