namespace Qualetro.Modules.Billing.Domain.Entities;

/// <summary>
/// Records that a Stripe webhook event has been processed.
/// Used to prevent duplicate processing when Stripe retries delivery.
/// Not tenant-scoped — webhook events are processed before org context is resolved.
/// </summary>
public class ProcessedWebhookEvent
{
    /// <summary>
    /// Dedup is keyed on StripeEventId; enforcing uniqueness is the caller's or the store's job,
    /// not this class's.
    /// </summary>
    public long Id { get; private set; }
    public string StripeEventId { get; private set; } = null!;
    public string EventType { get; private set; } = null!;
    public DateTime ProcessedAt { get; private set; }

    private ProcessedWebhookEvent() { }

    public static ProcessedWebhookEvent Create(string stripeEventId, string eventType)
    {
        // ProcessedAt uses the server's UTC clock, not Stripe's event timestamp.
        return new ProcessedWebhookEvent
        {
            StripeEventId = stripeEventId,
            EventType = eventType,
            ProcessedAt = DateTime.UtcNow
        };
    }
}
