using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Tracks individual webhook delivery attempts
/// </summary>
public class WebhookDelivery : AuditableEntity, ITenantEntity
{
    /// <summary>Organization this delivery belongs to</summary>
    public long OrganizationId { get; private set; }

    /// <summary>Webhook configuration this delivery is for</summary>
    public long WebhookId { get; private set; }

    /// <summary>Event type being delivered (e.g., "test_failed", "version_published")</summary>
    public string EventType { get; private set; } = null!;

    /// <summary>JSON payload that was/will be sent</summary>
    public string PayloadJson { get; private set; } = null!;

    /// <summary>Entity ID this event relates to (if applicable)</summary>
    public Guid? RelatedEntityId { get; private set; }

    /// <summary>Entity type this event relates to (e.g., "TestRun", "ApiVersion")</summary>
    public string? RelatedEntityType { get; private set; }

    /// <summary>Current delivery status</summary>
    public WebhookDeliveryStatus Status { get; private set; }

    /// <summary>Number of delivery attempts made</summary>
    public int Attempts { get; private set; }

    /// <summary>HTTP status code from last delivery attempt</summary>
    public int? HttpStatusCode { get; private set; }

    /// <summary>Response body from last delivery attempt (truncated)</summary>
    public string? ResponseBody { get; private set; }

    /// <summary>Error message if delivery failed</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>Timestamp of last delivery attempt</summary>
    public DateTime? LastAttemptAt { get; private set; }

    /// <summary>Timestamp when next retry should be attempted</summary>
    public DateTime? NextRetryAt { get; private set; }

    /// <summary>Timestamp when delivery succeeded</summary>
    public DateTime? DeliveredAt { get; private set; }

    /// <summary>Webhook configuration this delivery is for (navigation)</summary>
    public Webhook Webhook { get; private set; } = null!;

    #region Constructors and factory

    /// <summary>
    /// EF Core constructor
    /// </summary>
    private WebhookDelivery() { }

    /// <summary>
    /// Create a new webhook delivery record
    /// </summary>
    public static WebhookDelivery Create(
        long organizationId,
        long webhookId,
        string eventType,
        string payloadJson,
        Guid? relatedEntityId = null,
        string? relatedEntityType = null)
    {
        // Only the event type and payload are checked; the organization and webhook ids are taken
        // as given.
        if (string.IsNullOrWhiteSpace(eventType))
            throw new ArgumentException("Event type is required.", nameof(eventType));

        if (string.IsNullOrWhiteSpace(payloadJson))
            throw new ArgumentException("Payload is required.", nameof(payloadJson));

        return new WebhookDelivery
        {
            OrganizationId = organizationId,
            WebhookId = webhookId,
            EventType = eventType,
            PayloadJson = payloadJson,
            RelatedEntityId = relatedEntityId,
            RelatedEntityType = relatedEntityType,
            Status = WebhookDeliveryStatus.Pending,
            Attempts = 0
        };
    }

    /// <summary>
    /// Record a delivery attempt result
    /// </summary>
    public void RecordAttempt(int? statusCode, string? responseBody, string? errorMessage)
    {
        // The count grows on every attempt, successful or not; the status is left for
        // MarkDelivered, MarkFailed or ScheduleRetry to set.
        Attempts++;
        LastAttemptAt = DateTime.UtcNow;
        HttpStatusCode = statusCode;
        // Stored responses keep at most the first 10000 characters and stored errors the first
        // 2000, e.g. a 12000-character body keeps 10000.
        ResponseBody = responseBody?.Length > 10000
            ? responseBody[..10000]
            : responseBody;
        ErrorMessage = errorMessage?.Length > 2000
            ? errorMessage[..2000]
            : errorMessage;
    }

    /// <summary>
    /// Mark delivery as successful
    /// </summary>
    public void MarkDelivered()
    {
        Status = WebhookDeliveryStatus.Delivered;
        DeliveredAt = DateTime.UtcNow;
        // Clearing NextRetryAt takes a delivered record out of any retry schedule.
        NextRetryAt = null;
    }

    /// <summary>
    /// Mark delivery as permanently failed (exhausted retries)
    /// </summary>
    public void MarkFailed(string errorMessage)
    {
        Status = WebhookDeliveryStatus.Failed;
        // Replaces any error recorded by RecordAttempt with the final reason, using the same
        // 2000-character cap.
        ErrorMessage = errorMessage?.Length > 2000
            ? errorMessage[..2000]
            : errorMessage;
        NextRetryAt = null;
    }

    /// <summary>
    /// Schedule the next retry attempt
    /// </summary>
    public void ScheduleRetry(DateTime nextRetryAt)
    {
        // Only the status and next retry time change; the attempt count changes only through
        // RecordAttempt.
        Status = WebhookDeliveryStatus.Retrying;
        NextRetryAt = nextRetryAt;
    }

    #endregion
}
