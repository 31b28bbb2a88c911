/*
 * Declares one cancellable operation that processes the email digest queue.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IEmailDigestService
{
    Task ProcessDigestQueueAsync(CancellationToken ct = default);
}
