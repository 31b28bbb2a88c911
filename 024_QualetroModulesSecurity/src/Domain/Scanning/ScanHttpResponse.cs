using System.Net;

namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// The sanitized shape of an HTTP response, returned by <see cref="IHttpScanClient"/>.
///
/// <b>Invariant [SEC-3]</b>: the <see cref="Body"/>, <see cref="Headers"/>, and
/// <see cref="TransportErrorMessage"/> fields exist ONLY on this in-memory type and can
/// reach the database solely through a <see cref="SecurityFinding"/>'s
/// <c>EvidenceRequest</c>/<c>EvidenceResponse</c> — both routed through
/// <c>ISensitiveDataScrubber</c> by the finding mapper before any persistence. There is no
/// "safe subset" accessor on this type: it has no persistence-facing shape at all.
/// </summary>
public sealed record ScanHttpResponse(
    HttpStatusCode? StatusCode,
    IReadOnlyDictionary<string, string[]> Headers,
    string? Body,
    TimeSpan Elapsed,
    string? RawRequestForEvidence,
    string? RawResponseForEvidence,
    string? TransportErrorMessage)
{
    /// <summary>True when the request did not complete at the transport layer (NXDOMAIN, reset, TLS failure, timeout).</summary>
    public bool IsTransportError => TransportErrorMessage != null;

    /// <summary>
    /// Counts only 200 through 299 as success; redirects, 1xx and error codes do not count. A null
    /// StatusCode, as with a transport error, matches neither bound, so the result is false rather
    /// than an exception.
    /// </summary>
    public bool IsSuccessStatusCode => StatusCode is >= HttpStatusCode.OK and <= (HttpStatusCode)299;
}
