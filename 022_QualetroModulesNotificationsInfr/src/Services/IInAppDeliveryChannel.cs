/*
 * Declares in-app delivery of a lifecycle event, either to one user id or to a collection of user
 * ids.
 */
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IInAppDeliveryChannel
{
    Task DeliverAsync(LifecycleEvent evt, long userId, CancellationToken ct = default);
    Task DeliverToUsersAsync(LifecycleEvent evt, IReadOnlyCollection<long> userIds, CancellationToken ct = default);
}
