/*
 * Hands a lifecycle event to the webhook delivery service for enqueuing and shields the caller
 * from any failure. Errors are logged with the event type and then swallowed.
 */
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Implementation of <see cref="IWebhookDeliveryChannel"/>. Enqueues outbound webhook deliveries for a lifecycle event; failures are logged, not rethrown.
/// </summary>
public class WebhookDeliveryChannel : IWebhookDeliveryChannel
{
    private readonly IWebhookDeliveryService _webhookDeliveryService;
    private readonly ILogger<WebhookDeliveryChannel> _logger;

    public WebhookDeliveryChannel(
        IWebhookDeliveryService webhookDeliveryService,
        ILogger<WebhookDeliveryChannel> logger)
    {
        _webhookDeliveryService = webhookDeliveryService;
        _logger = logger;
    }

    public async Task DeliverAsync(LifecycleEvent evt, CancellationToken ct = default)
    {
        // The catch also traps OperationCanceledException from the token, so a cancelled or failed
        // enqueue returns normally. Callers cannot tell whether deliveries were queued.
        try
        {
            await _webhookDeliveryService.EnqueueDeliveriesAsync(evt, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dispatching webhook for event {EventType}", evt.LifecycleEventType);
        }
    }
}
