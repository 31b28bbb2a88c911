/*
 * Logs a warning for any database command whose execution time reaches a threshold. EF Core calls
 * the six overridden Executed hooks after a reader, non-query or scalar command finishes, in both
 * sync and async form. Each hook passes the command and its measured duration to LogIfSlow. It
 * then returns the result it was given unchanged, so the interceptor only observes and never
 * alters query results.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Qualetro.Shared.Data;

/// <summary>
/// EF Core interceptor that logs a warning whenever a query exceeds the
/// configured slow-query threshold (default 100 ms).
/// </summary>
/// <remarks>
/// Threshold applied as <c>duration &gt;= threshold</c>; exactly-at counts as slow.
/// </remarks>
public class SlowQueryInterceptor : DbCommandInterceptor
{
    private readonly ILogger<SlowQueryInterceptor> _logger;
    private readonly TimeSpan _threshold;

    public SlowQueryInterceptor(ILogger<SlowQueryInterceptor> logger, TimeSpan? threshold = null)
    {
        _logger = logger;
        // A null threshold defaults to 100 ms. A TimeSpan.Zero threshold makes every command with
        // a non-negative duration count as slow.
        _threshold = threshold ?? TimeSpan.FromMilliseconds(100);
    }

    public override DbDataReader ReaderExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result)
    {
        LogIfSlow(command, eventData.Duration);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result,
        CancellationToken cancellationToken = default)
    {
        LogIfSlow(command, eventData.Duration);
        // The async hooks finish synchronously, and ValueTask.FromResult wraps the unchanged
        // result without allocating a Task.
        return ValueTask.FromResult(result);
    }

    public override int NonQueryExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result)
    {
        LogIfSlow(command, eventData.Duration);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        LogIfSlow(command, eventData.Duration);
        return ValueTask.FromResult(result);
    }

    public override object? ScalarExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result)
    {
        LogIfSlow(command, eventData.Duration);
        return result;
    }

    public override ValueTask<object?> ScalarExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result,
        CancellationToken cancellationToken = default)
    {
        LogIfSlow(command, eventData.Duration);
        return ValueTask.FromResult(result);
    }

    private void LogIfSlow(DbCommand command, TimeSpan duration)
    {
        if (duration >= _threshold)
        {
            // The duration is logged as TotalMilliseconds, a double, so a 152.3 ms command appears
            // as 152.3, followed by the full command text.
            _logger.LogWarning(
                "Slow query detected ({Duration}ms): {CommandText}",
                duration.TotalMilliseconds,
                command.CommandText);
        }
    }
}
