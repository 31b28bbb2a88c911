using Qualetro.Shared.Security;

namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// HTTP transport shared by every scanner.
/// </summary>
public interface IHttpScanClient
{
    /// <summary>
    /// Applies the scan limits (concurrency cap, inter-request delay) and the
    /// read-only target guard.
    /// </summary>
    void Configure(int maxConcurrent, int requestDelayMs, ReadOnlyTargetGuard readOnlyTarget);

    /// <summary>
    /// Sends <paramref name="request"/>. Set <paramref name="captureBody"/> to
    /// false for probes that only inspect status/headers; leave it true (the
    /// default) for scanners that read the body.
    /// </summary>
    Task<ScanHttpResponse> SendAsync(HttpRequestMessage request, CancellationToken ct, bool captureBody = true);
}
