/*
 * Declares a contract that queues email for one lifecycle event to a list of recipients.
 */
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IEmailDeliveryChannel
{
    Task EnqueueManyAsync(LifecycleEvent evt, IReadOnlyList<EmailRecipient> recipients, CancellationToken ct = default);
}
