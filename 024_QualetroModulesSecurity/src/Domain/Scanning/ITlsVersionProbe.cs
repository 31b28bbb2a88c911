namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Probe that reports whether a server accepts legacy TLS protocol versions.
/// </summary>
public interface ITlsVersionProbe
{
    /// <summary>
    /// Takes a bare host and port rather than an HTTP request.
    /// </summary>
    Task<TlsProbeResult> ProbeAsync(string host, int port, CancellationToken ct);
}
