namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Result of probing a host for acceptance of legacy (weak) TLS protocol versions.
/// </summary>
/// <param name="Tls10Accepted">TLS 1.0 handshake succeeded against the target.</param>
/// <param name="Tls11Accepted">TLS 1.1 handshake succeeded against the target.</param>
/// <param name="Indeterminate">Probe could not complete (timeout, host unreachable).</param>
/// <param name="Detail">Optional human-readable detail e.g. failure reason.</param>
public sealed record TlsProbeResult(
    bool Tls10Accepted,
    bool Tls11Accepted,
    bool Indeterminate,
    string? Detail = null)
{
    /// <summary>
    /// Returns true if either weak protocol was accepted. Indeterminate implies false here;
    /// callers must check Indeterminate separately.
    /// </summary>
    public bool AnyWeakAccepted => Tls10Accepted || Tls11Accepted;
}
