using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Webhook delivery service interface
/// </summary>
public interface IWebhookDeliveryService
{
    /// <summary>
    /// Enqueue webhook deliveries for an event (non-blocking)
    /// </summary>
    Task EnqueueDeliveriesAsync(LifecycleEvent lifecycleEvent, CancellationToken ct = default);

    /// <summary>
    /// Deliver a single webhook (Hangfire job)
    /// </summary>
    Task DeliverWebhookAsync(long deliveryId);

    /// <summary>
    /// Process retry queue
    /// </summary>
    Task ProcessRetryQueueAsync();

    /// <summary>
    /// Send a test webhook payload to verify configuration
    /// </summary>
    Task<long> SendTestWebhookAsync(long webhookId, CancellationToken ct = default);
}
