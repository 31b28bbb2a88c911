using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Billing-side buffer, written together with request logs. Only metadata is recorded, so bodies
/// never reach billing storage.
/// </summary>
public interface IMockUsageTracker
{
    /// <summary>
    /// Track a mock request event for billing. Records metadata only — no request/response bodies.
    /// </summary>
    void Track(long organizationId, long projectId, string endpointPath, string httpMethod, int statusCode, string responseSource, int elapsedMs);

    /// <summary>Drain the buffer for batch upload.</summary>
    List<MockUsageRecord> DrainBuffer();

    /// <summary>
    /// Re-enqueue records whose bulk insert failed. Caps at the buffer head --
    /// the next iteration drains them inside their own transaction with the
    /// matching UPSERT so both writes roll back together. Symmetric with
    /// MockRequestLogBuffer.Requeue.
    /// </summary>
    void Requeue(IReadOnlyCollection<MockUsageRecord> records);

    /// <summary>Current number of buffered entries (approximate).</summary>
    int BufferCount { get; }

    /// <summary>Wait until buffer reaches max batch size or timeout elapses.</summary>
    Task WaitForThresholdOrTimeoutAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
