using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// In-memory queue between the request path and batched database writes. Entries are drained in
/// bulk and may be requeued after a failed insert. The buffer can therefore briefly hold more than
/// the batch threshold, and counts are approximate under concurrency.
/// </summary>
public interface IMockRequestLogBuffer
{
    /// <summary>Enqueue a log entry for background DB write.</summary>
    void Enqueue(MockRequestLog log);

    /// <summary>Current number of buffered entries (approximate).</summary>
    int BufferCount { get; }

    /// <summary>Drain all buffered entries for a batch write.</summary>
    List<MockRequestLog> DrainBuffer();

    /// <summary>
    /// Re-enqueue logs whose bulk insert against the Routing tier failed. The
    /// MockRequestLog module rolled back atomically (mock_request_logs +
    /// mock_org_usage_records) so the rows can be safely retried once the
    /// Routing tier recovers; otherwise the operator-facing dashboard would
    /// silently miss every request that came through during the outage. The
    /// caller is responsible for batching back to MaxBatchThreshold if the
    /// re-queue exceeds it (e.g. the next iteration of WriteToDbAsync sees the
    /// buffer ≥ max and drains immediately).
    /// </summary>
    void Requeue(IReadOnlyCollection<MockRequestLog> logs);

    /// <summary>Wait until buffer reaches max batch size or timeout elapses.</summary>
    Task WaitForThresholdOrTimeoutAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
