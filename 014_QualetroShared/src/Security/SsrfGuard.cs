using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Qualetro.Shared.Security;

/// <summary>
/// SSRF mitigation for outbound HTTP calls.
/// </summary>
/// <remarks>
/// Two complementary layers live here: a proactive <see cref="ValidateUrlAsync"/> gate, and a
/// defence-in-depth <see cref="CreateProtectedHandler"/> factory whose
/// <see cref="SocketsHttpHandler.ConnectCallback"/> re-checks the <i>resolved</i> address at
/// connect time. The handler also defeats DNS rebinding: the name the gate resolved is
/// resolved <i>again</i> on the actual socket connect, so a record flipped between
/// validation and connection is still screened.
/// </remarks>
public static class SsrfGuard
{
    /// <summary>
    /// True when <paramref name="address"/> falls in any non-public range. The deny list is
    /// IPv4- and IPv6-aware and <b>fails closed</b>: an unrecognised address family is
    /// treated as blocked rather than allowed.
    /// </summary>
    /// <remarks>
    /// IPv4-mapped IPv6 is unwrapped before deny-listing so <c>::ffff:127.0.0.1</c> can't
    /// bypass the check.
    /// </remarks>
    public static bool IsBlockedIp(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true; // 127.0.0.0/8, ::1
        }

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return true; // 0.0.0.0, ::
        }

        byte[] b = address.GetAddressBytes();

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            if (b[0] == 10) return true;                                    // 10.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;       // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 168) return true;                    // 192.168.0.0/16
            if (b[0] == 169 && b[1] == 254) return true;                    // 169.254.0.0/16 (link-local / metadata)
            if (b[0] == 0) return true;                                     // 0.0.0.0/8
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;      // 100.64.0.0/10 (CGNAT)
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) return true;         // 192.0.0.0/24
            if (b[0] == 192 && b[1] == 0 && b[2] == 2) return true;         // 192.0.2.0/24 (TEST-NET-1)
            if (b[0] == 198 && b[1] == 51 && b[2] == 100) return true;      // 198.51.100.0/24 (TEST-NET-2)
            if (b[0] == 203 && b[1] == 0 && b[2] == 113) return true;       // 203.0.113.0/24 (TEST-NET-3)
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) return true;     // 198.18.0.0/15 (benchmarking)
            if (b[0] >= 240) return true;                                   // 240.0.0.0/4 + reserved/broadcast
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Masking with 0xC0 keeps the top two bits of the second byte, so fe80 through febf
            // all match /10.
            if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return true;         // fe80::/10 (link-local)
            // Masking with 0xFE ignores the low bit, so both fc and fd match /7.
            if ((b[0] & 0xFE) == 0xFC) return true;                         // fc00::/7 (ULA)
            if (b[0] == 0xFF) return true;                                  // ff00::/8 (multicast)
            return false;
        }

        return true; // unknown address family: fail closed
    }

    /// <summary>
    /// True for an http/https URL — the only schemes allowed for dispatch.
    /// </summary>
    public static bool IsAllowedScheme(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Proactive gate. Parses <paramref name="url"/>, enforces http/https, resolves the host
    /// and rejects the request when ANY resolved address is blocked.
    /// </summary>
    /// <exception cref="SsrfBlockedException">
    /// The URL is malformed, uses a non-http(s) scheme, an internal hostname, or resolves to
    /// a blocked address.
    /// </exception>
    /// <remarks>
    /// A name that fails to resolve (<c>SocketException</c>) yields no addresses rather than
    /// propagating.
    /// </remarks>
    public static async ValueTask ValidateUrlAsync(
        string url, CancellationToken cancellationToken = default)
    {
        // Relative URLs fail here, so a bare "example.com" with no scheme is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            throw new SsrfBlockedException("The target URL is not a valid absolute URL.");
        }

        if (!IsAllowedScheme(uri))
        {
            throw new SsrfBlockedException("Only http and https URLs are allowed.");
        }

        // DnsSafeHost drops the brackets so that IPAddress.TryParse in ResolveAsync accepts IPv6
        // literals.
        string host = uri.DnsSafeHost; // strips IPv6 brackets

        if (IsBlockedHostname(host))
        {
            throw new SsrfBlockedException("Requests to internal network addresses are not allowed.");
        }

        // A name that does not resolve gives an empty array, so Any is false and the gate passes;
        // the connect callback is what refuses it later.
        IPAddress[] resolved = await ResolveAsync(host, cancellationToken).ConfigureAwait(false);

        // One blocked address is enough to reject the URL, even when the others are public.
        if (resolved.Any(IsBlockedIp))
        {
            throw new SsrfBlockedException("Requests to internal network addresses are not allowed.");
        }
    }

    /// <summary>Internal hostnames and suffixes that are never dispatched against.</summary>
    private static bool IsBlockedHostname(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".corp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Defence-in-depth handler. Its connect callback resolves the destination itself and
    /// refuses to open a socket to a blocked address — the address observed at
    /// <i>connect</i> time is the one actually dialled.
    /// </summary>
    /// <param name="allowAutoRedirect">
    /// Follow redirects. Redirect <i>targets</i> are not re-checked by the gate, so most
    /// callers keep <see langword="false"/>.
    /// </param>
    /// <param name="configure">Optional per-handler tuning.</param>
    public static SocketsHttpHandler CreateProtectedHandler(
        bool allowAutoRedirect = false,
        Action<SocketsHttpHandler>? configure = null)
    {
        // ConnectCallback is assigned before configure runs, so a configure delegate could replace
        // it and remove the connect-time check.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = allowAutoRedirect,
            ConnectCallback = ProtectedConnectAsync
        };
        configure?.Invoke(handler);

        return handler;
    }

    /// <summary>
    /// Resolves the destination for the handler above and connects to an address that
    /// passes the deny-list; otherwise throws <see cref="SsrfBlockedException"/> before any
    /// data leaves the process.
    /// </summary>
    public static async ValueTask<Stream> ProtectedConnectAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        string host = context.DnsEndPoint.Host;
        int port = context.DnsEndPoint.Port;

        IPAddress[] resolved = await ResolveAsync(host, cancellationToken).ConfigureAwait(false);
        // Unlike the gate, a mix is tolerated here: blocked addresses are dropped and only the
        // public ones are dialled.
        IPAddress[] permitted = resolved.Where(ip => !IsBlockedIp(ip)).ToArray();

        if (permitted.Length == 0)
        {
            throw new SsrfBlockedException($"Blocked SSRF attempt: '{host}' resolves to no permitted address.");
        }

        // One Socket per connection attempt, disposed on cancel/failure so no handle leaks
        // on an aborted request.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

        try
        {
            // The socket is dialled by IP and never by name, so the addresses screened above are
            // exactly the ones connected to.
            await socket.ConnectAsync(permitted, port, cancellationToken).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes the connection.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resolves <paramref name="host"/> to its addresses. IP-literal hosts are returned as-is
    /// without a DNS round trip.
    /// </summary>
    private static async ValueTask<IPAddress[]> ResolveAsync(
        string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out IPAddress? literal))
        {
            return [literal];
        }

        try
        {
            return await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // No records: surface as "no addresses".
            return Array.Empty<IPAddress>();
        }
    }
}
