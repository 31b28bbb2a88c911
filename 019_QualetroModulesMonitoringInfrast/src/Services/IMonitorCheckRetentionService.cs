/*
 * Declares one cancellable call, taking no other parameters, that removes old monitor checks.
 */
namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IMonitorCheckRetentionService
{
    Task CleanupOldChecksAsync(CancellationToken ct = default);
}
