/*
 * Registers and unregisters schedules by id; executing a scheduled test takes no cancellation
 * token.
 */
namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IScheduledTestService
{
    Task RegisterScheduleAsync(long scheduleId, CancellationToken ct = default);
    Task UnregisterScheduleAsync(long scheduleId, CancellationToken ct = default);
    Task ExecuteScheduledTestAsync(long scheduleId);
}
