/*
 * Declares webhook delivery of one lifecycle event, with optional cancellation.
 */
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IWebhookDeliveryChannel
{
    Task DeliverAsync(LifecycleEvent evt, CancellationToken ct = default);
}
