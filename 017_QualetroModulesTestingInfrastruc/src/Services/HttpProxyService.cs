/*
 * Sends one HTTP request on a caller's behalf and returns its status, filtered headers,
 * size-capped body and elapsed time as a ProxyResponseDto, turning rejections and request failures
 * into error DTOs with status 0. Both public methods first run the same gate in the same order:
 * the read-only method check, absolute http/https URL parsing, then SsrfGuard validation. Only
 * after that is any client built or connection made. ExecuteRequestAsync uses a factory client, or
 * a per-call client whose handler comes from SsrfGuard when settings differ from the defaults.
 * ExecuteRequestWithTimingAsync sends through handlers whose connects run in TimedConnectAsync,
 * which passes DNS and connect times back through the request's options to build a timing
 * breakdown.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// The class keeps no mutable state of its own; each call builds its own request and, when its
/// settings differ from the defaults, its own HttpClient and handler.
/// </summary>
public class HttpProxyService : IHttpProxyService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public HttpProxyService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    // Headers that cannot be manually set
    private static readonly HashSet<string> ForbiddenRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host",
        "Connection",
        "Transfer-Encoding",
        "Upgrade",
        "Proxy-Authorization",
        "Proxy-Connection"
    };

    // Headers that cannot be returned
    private static readonly HashSet<string> ForbiddenResponseHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Transfer-Encoding",
        "Connection",
        "Keep-Alive",
        "Proxy-Authenticate",
        "Proxy-Authorization",
        "Trailer",
        "Upgrade"
    };

    public async Task<ProxyResponseDto> ExecuteRequestAsync(
        string url,
        string method,
        Dictionary<string, string>? headers,
        string? body,
        int timeoutSeconds,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken,
        bool followRedirects = true,
        bool verifySsl = true,
        NetworkCredential? ntlmCredentials = null,
        int? maxResponseBodySize = null)
    {
        // A null cap falls back to 10 MiB (10,485,760). The same number is compared with the
        // declared Content-Length in bytes and with the decoded body's length in characters.
        var maxBodySize = maxResponseBodySize ?? DefaultMaxResponseBodySize;

        // Check if destructive method is blocked
        if (readOnlyTarget.Blocks(method))
        {
            // Rejections made before sending report 0 ms, since no time has been spent on the
            // network yet.
            return CreateErrorResponse(readOnlyTarget.BlockedMessage(method), 0);
        }

        // Validate URL (scheme policy, then resolve-before-connect SSRF guard)
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return CreateErrorResponse("Invalid URL format.", 0);
        }

        if (uri.Scheme != "http" && uri.Scheme != "https")
        {
            return CreateErrorResponse("Only HTTP and HTTPS protocols are allowed.", 0);
        }

        try
        {
            // Only SsrfBlockedException becomes an error DTO here; any other exception from this
            // call propagates, because it sits outside the main try.
            await SsrfGuard.ValidateUrlAsync(url, cancellationToken);
        }
        catch (SsrfBlockedException ex)
        {
            return CreateErrorResponse(ex.Message, 0);
        }

        // Parse HTTP method
        var httpMethod = new HttpMethod(method.ToUpperInvariant());

        // Set timeout (max 120 seconds)
        var timeout = Math.Clamp(timeoutSeconds, 1, 120);

        // The clamp turns 0 or a negative value into 1 s and 300 into 120 s. Timing starts only
        // after validation, so the elapsed time covers client setup, sending and reading.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // If non-default settings OR NTLM auth, create a dedicated HttpClient
            // (handler settings must be configured at creation time)
            var needsCustomHandler = !followRedirects || !verifySsl || ntlmCredentials != null;
            HttpClient client;
            // Redirect, certificate and credential settings belong to the handler and cannot be
            // changed per request, so any non-default choice needs a fresh HttpClient. The default
            // case uses the factory's "ProxyClient".
            if (needsCustomHandler)
            {
                var handler = SsrfGuard.CreateProtectedHandler(followRedirects, h =>
                {
                    if (!verifySsl)
                    {
                        // With verifySsl false the callback returns true for every certificate, so
                        // certificate errors never fail the request.
                        h.SslOptions.RemoteCertificateValidationCallback =
                            static (_, _, _, _) => true;
                    }
                    if (ntlmCredentials != null)
                    {
                        // The credential is stored under the request URI and the "NTLM" scheme, so
                        // the cache only supplies it for that URI prefix and that authentication
                        // type.
                        h.Credentials = new CredentialCache
                        {
                            { uri, "NTLM", ntlmCredentials }
                        };
                    }
                });
                // disposeHandler: true makes disposing this client also dispose the handler built
                // just above.
                client = new HttpClient(handler, disposeHandler: true);
            }
            else
            {
                client = _httpClientFactory.CreateClient("ProxyClient");
            }
            // Because the timeout is set on the client, expiry surfaces as a TaskCanceledException
            // while the caller's token is still live, which the first catch turns into a timeout
            // message.
            client.Timeout = TimeSpan.FromSeconds(timeout);
            // Only the per-call client is disposed when the method exits; a factory client is left
            // to the factory, and a null using target is simply skipped.
            using var ownedClient = needsCustomHandler ? client : null;

            using var request = new HttpRequestMessage(httpMethod, uri);

            // Add headers (skip forbidden ones)
            if (headers != null)
            {
                foreach (var (key, value) in headers)
                {
                    // request.Headers refuses content headers such as Content-Type, so
                    // TryAddWithoutValidation returns false for them and they are dropped here.
                    // The body block below re-applies them on the content.
                    if (!ForbiddenRequestHeaders.Contains(key))
                    {
                        request.Headers.TryAddWithoutValidation(key, value);
                    }
                }
            }

            // Set body when present
            if (!string.IsNullOrEmpty(body))
            {
                // With no Content-Type entry, FirstOrDefault yields a default pair whose Value is
                // null, so the body is sent as "application/json". A null headers map gives the
                // same result.
                var contentType = headers?.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value ?? "application/json";
                // A malformed value makes Parse throw FormatException, which the general catch
                // reports as "Request failed". A missing charset is filled in, so "text/plain" is
                // sent as "text/plain; charset=utf-8", while an explicit charset is kept.
                var mediaType = MediaTypeHeaderValue.Parse(contentType);
                mediaType.CharSet ??= System.Text.Encoding.UTF8.WebName;
                request.Content = new StringContent(body, System.Text.Encoding.UTF8);
                // Assigning ContentType after construction replaces the header StringContent set,
                // keeping the caller's media type and its parameters.
                request.Content.Headers.ContentType = mediaType;

                // Copy content headers
                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                    {
                        // Content-* headers are copied only when a body exists; without a body
                        // they are discarded along with Content-Type.
                        if (key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) &&
                            !key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            request.Content.Headers.TryAddWithoutValidation(key, value);
                        }
                    }
                }
            }

            // Execute request
            using var response = await client.SendAsync(request, cancellationToken);

            // The default completion option buffers the whole body inside SendAsync, so this
            // elapsed time already includes the download.
            stopwatch.Stop();

            // Read and truncate content if needed
            string? responseBody = null;
            if (response.Content != null)
            {
                var declaredLength = response.Content.Headers.ContentLength;
                // A declared length over the cap ends the call without reading the body. A missing
                // length is null, fails the comparison and falls through to the read.
                if (declaredLength > maxBodySize)
                {
                    return CreateErrorResponse(
                        BuildTooLargeMessage(declaredLength.Value, maxBodySize),
                        stopwatch.ElapsedMilliseconds);
                }

                responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

                // Truncation counts UTF-16 characters, not bytes. A 12,000,000-character body
                // keeps its first 10,485,760 characters followed by the "[Response truncated]"
                // marker.
                if (responseBody.Length > maxBodySize)
                {
                    responseBody = string.Concat(
                        responseBody.AsSpan(0, maxBodySize),
                        "\n\n[Response truncated]");
                }
            }

            // Extract headers (excluding forbidden ones)
            var responseHeaders = new Dictionary<string, string>();
            foreach (var header in response.Headers)
            {
                if (!ForbiddenResponseHeaders.Contains(header.Key))
                {
                    // Repeated values of one header are merged into a single entry, for example
                    // "a, b".
                    responseHeaders[header.Key] = string.Join(", ", header.Value);
                }
            }

            // Add content headers
            if (response.Content != null)
            {
                // Content headers are written after response headers, so on a shared key the
                // content value replaces the earlier one.
                foreach (var header in response.Content.Headers)
                {
                    if (!ForbiddenResponseHeaders.Contains(header.Key))
                    {
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    }
                }
            }

            // A null ReasonPhrase falls back to the enum name, for example "NotFound" for 404.
            return new ProxyResponseDto(
                (int)response.StatusCode,
                response.ReasonPhrase ?? response.StatusCode.ToString(),
                responseHeaders,
                responseBody,
                stopwatch.ElapsedMilliseconds,
                null);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only while the caller's token is not cancelled, which means the client
            // timeout fired. A cancellation by the caller skips this filter and is reported by the
            // last catch as "Request failed".
            stopwatch.Stop();
            return CreateErrorResponse($"Request timed out after {timeout} seconds.", stopwatch.ElapsedMilliseconds);
        }
        catch (HttpRequestException ex)
        {
            stopwatch.Stop();
            // Failures raised by SendAsync as HttpRequestException keep their own message after
            // the prefix.
            return CreateErrorResponse($"Network error: {ex.Message}", stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Any other exception, including a malformed Content-Type, becomes a generic error
            // carrying the time elapsed so far.
            return CreateErrorResponse($"Request failed: {ex.Message}", stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>The factory client of timed requests (registered with <see cref="CreateTimingHandler"/>).</summary>
    public const string TimingClientName = "ProxyTimingClient";

    /// <summary>Where <see cref="TimedConnectAsync"/> leaves a request's DNS and connect milliseconds.</summary>
    private static readonly HttpRequestOptionsKey<long[]> ConnectTimingKey = new("Qualetro.ConnectTiming");

    /// <summary>
    /// A handler whose connections are not reused, so each request opens (and times) its own.
    /// </summary>
    public static SocketsHttpHandler CreateTimingHandler(bool followRedirects = true) => new()
    {
        AllowAutoRedirect = followRedirects,
        PooledConnectionLifetime = TimeSpan.Zero,
        // Custom connection to measure timing
        ConnectCallback = TimedConnectAsync
    };

    /// <summary>
    /// Resolves the host itself, drops every address SsrfGuard.IsBlockedIp rejects, and connects to
    /// the remaining addresses in turn. The DNS lookup and the TCP connect are timed separately.
    /// Throwing when no address is left aborts the connection attempt. Any TLS handshake runs on
    /// the returned stream after this method completes.
    /// </summary>
    private static async ValueTask<Stream> TimedConnectAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var dnsStopwatch = Stopwatch.StartNew();
        var hostEntry = await Dns.GetHostEntryAsync(context.DnsEndPoint.Host, token);
        dnsStopwatch.Stop();
        var dnsMs = dnsStopwatch.ElapsedMilliseconds;

        var addresses = hostEntry.AddressList
            .Where(ip => !SsrfGuard.IsBlockedIp(ip))
            .ToArray();
        if (addresses.Length == 0)
        {
            throw new SsrfBlockedException(
                $"Blocked SSRF attempt: '{context.DnsEndPoint.Host}' resolves to no permitted address.");
        }

        var connectStopwatch = Stopwatch.StartNew();
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);

        try
        {
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, token);
        }
        catch
        {
            // On failure the socket has no owner yet, so it is disposed here. On success ownership
            // passes to the NetworkStream, whose disposal closes the socket.
            socket.Dispose();
            throw;
        }

        connectStopwatch.Stop();
        // The times are written only when the initial request carries the array; writing into that
        // array is how they reach ExecuteRequestWithTimingAsync.
        if (context.InitialRequestMessage.Options.TryGetValue(ConnectTimingKey, out var timing))
        {
            (timing[0], timing[1]) = (dnsMs, connectStopwatch.ElapsedMilliseconds);
        }

        return new NetworkStream(socket, ownsSocket: true);
    }

    public async Task<ProxyResponseDto> ExecuteRequestWithTimingAsync(
        string url,
        string method,
        Dictionary<string, string>? headers,
        string? body,
        int timeoutSeconds,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken,
        bool followRedirects = true,
        bool verifySsl = true)
    {
        // Runs the same validation sequence as ExecuteRequestAsync. It offers no NTLM option, and
        // bodies are always capped at DefaultMaxResponseBodySize.
        if (readOnlyTarget.Blocks(method))
        {
            return CreateErrorResponse(readOnlyTarget.BlockedMessage(method), 0);
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return CreateErrorResponse("Invalid URL format.", 0);
        }

        if (uri.Scheme != "http" && uri.Scheme != "https")
        {
            return CreateErrorResponse("Only HTTP and HTTPS protocols are allowed.", 0);
        }

        try
        {
            await SsrfGuard.ValidateUrlAsync(url, cancellationToken);
        }
        catch (SsrfBlockedException ex)
        {
            return CreateErrorResponse(ex.Message, 0);
        }

        var httpMethod = new HttpMethod(method.ToUpperInvariant());
        var timeout = Math.Clamp(timeoutSeconds, 1, 120);

        // Timing
        long dnsMs = 0, connectMs = 0, tlsMs = 0, firstByteMs = 0, downloadMs = 0;
        // Total time starts before client setup, so it also includes building the handler and the
        // request.
        var totalStopwatch = Stopwatch.StartNew();

        try
        {
            // With the default redirect and certificate settings the request goes through the
            // factory's timing client; its connections are never reused, so each request's DNS and
            // connect times are measured by TimedConnectAsync.
            var connectTiming = new long[2];
            // A dedicated handler is built only when redirects are off or certificate checks are
            // disabled. Null means the default settings, served by the factory's named timing
            // client.
            var handler = followRedirects && verifySsl ? null : CreateTimingHandler(followRedirects);
            if (handler is not null && !verifySsl)
            {
                handler.SslOptions.RemoteCertificateValidationCallback =
                    static (_, _, _, _) => true;
            }

            // Both kinds of client are disposed at exit, unlike in ExecuteRequestAsync, which
            // leaves factory clients alone.
            using var client = handler is null
                ? _httpClientFactory.CreateClient(TimingClientName)
                : new HttpClient(handler, disposeHandler: true);
            client.Timeout = TimeSpan.FromSeconds(timeout);

            using var request = new HttpRequestMessage(httpMethod, uri);

            // Add headers (skip forbidden ones)
            if (headers != null)
            {
                foreach (var (key, value) in headers)
                {
                    if (!ForbiddenRequestHeaders.Contains(key))
                    {
                        request.Headers.TryAddWithoutValidation(key, value);
                    }
                }
            }

            // Set body when present
            if (!string.IsNullOrEmpty(body))
            {
                var contentType = headers?.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value ?? "application/json";
                var mediaType = MediaTypeHeaderValue.Parse(contentType);
                mediaType.CharSet ??= System.Text.Encoding.UTF8.WebName;
                request.Content = new StringContent(body, System.Text.Encoding.UTF8);
                request.Content.Headers.ContentType = mediaType;

                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                    {
                        if (key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) &&
                            !key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            request.Content.Headers.TryAddWithoutValidation(key, value);
                        }
                    }
                }
            }

            // Execute request
            var responseStopwatch = Stopwatch.StartNew();
            // TimedConnectAsync fills this array through context.InitialRequestMessage. If it does
            // not run for this request, both entries stay 0 and the breakdown reports 0 ms for DNS
            // and connect.
            request.Options.Set(ConnectTimingKey, connectTiming);
            // ResponseHeadersRead returns once headers arrive. firstByteMs therefore spans from
            // send to headers, DNS and connect included, and the body is read separately below.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            responseStopwatch.Stop();
            firstByteMs = responseStopwatch.ElapsedMilliseconds;
            (dnsMs, connectMs) = (connectTiming[0], connectTiming[1]);

            // Estimate TLS time (for HTTPS, taken as 2/3 of connect time)
            if (uri.Scheme == "https" && connectMs > 0)
            {
                // For example, an HTTPS connect of 90 ms becomes tlsMs 60 and connectMs 30.
                // Integer division turns a 1 ms connect into tlsMs 0 and connectMs 1.
                tlsMs = Math.Max(0, connectMs * 2 / 3);
                connectMs = connectMs - tlsMs;
            }

            // Read full response
            string? responseBody = null;
            var downloadStopwatch = Stopwatch.StartNew();
            if (response.Content != null)
            {
                // The check uses the fixed 10 MiB cap. As in ExecuteRequestAsync, a null length
                // falls through to the read.
                if (response.Content.Headers.ContentLength > DefaultMaxResponseBodySize)
                {
                    downloadStopwatch.Stop();
                    downloadMs = downloadStopwatch.ElapsedMilliseconds;
                    totalStopwatch.Stop();
                    return CreateErrorResponse(
                        BuildTooLargeMessage(response.Content.Headers.ContentLength.Value, DefaultMaxResponseBodySize),
                        totalStopwatch.ElapsedMilliseconds);
                }

                // The read runs inside downloadStopwatch, so downloadMs covers only transferring
                // and decoding the body after the headers.
                responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

                if (responseBody.Length > DefaultMaxResponseBodySize)
                {
                    responseBody = string.Concat(
                        responseBody.AsSpan(0, DefaultMaxResponseBodySize),
                        "\n\n[Response truncated]");
                }
            }
            downloadStopwatch.Stop();
            downloadMs = downloadStopwatch.ElapsedMilliseconds;

            // Total time stops before header extraction, so header copying is not counted.
            totalStopwatch.Stop();

            // Extract headers
            var responseHeaders = new Dictionary<string, string>();
            foreach (var header in response.Headers)
            {
                if (!ForbiddenResponseHeaders.Contains(header.Key))
                {
                    responseHeaders[header.Key] = string.Join(", ", header.Value);
                }
            }

            if (response.Content != null)
            {
                foreach (var header in response.Content.Headers)
                {
                    if (!ForbiddenResponseHeaders.Contains(header.Key))
                    {
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    }
                }
            }

            // The parts need not add up to TotalMs, because firstByteMs already contains DNS,
            // connect and TLS time, and setup time appears only in the total.
            var timing = new TimingBreakdownDto(
                DnsMs: dnsMs,
                ConnectMs: connectMs,
                TlsMs: tlsMs,
                FirstByteMs: firstByteMs,
                DownloadMs: downloadMs,
                TotalMs: totalStopwatch.ElapsedMilliseconds);

            return new ProxyResponseDto(
                (int)response.StatusCode,
                response.ReasonPhrase ?? response.StatusCode.ToString(),
                responseHeaders,
                responseBody,
                totalStopwatch.ElapsedMilliseconds,
                Error: null,
                TimingBreakdown: timing);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This is a client timeout; caller cancellation falls to the last catch, as in
            // ExecuteRequestAsync.
            totalStopwatch.Stop();
            return CreateErrorResponse($"Request timed out after {timeout} seconds.", totalStopwatch.ElapsedMilliseconds);
        }
        catch (HttpRequestException ex)
        {
            totalStopwatch.Stop();
            return CreateErrorResponse($"Network error: {ex.Message}", totalStopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            totalStopwatch.Stop();
            return CreateErrorResponse($"Request failed: {ex.Message}", totalStopwatch.ElapsedMilliseconds);
        }
    }

    private const int DefaultMaxResponseBodySize = 10 * 1024 * 1024; // 10MB

    /// <summary>
    /// For example, 15,728,640 bytes against the default cap gives "Response body is 15 MB and
    /// exceeds the 10 MB limit."
    /// </summary>
    private static string BuildTooLargeMessage(long actualBytes, int maxBytes) =>
        $"Response body is {FormatSize(actualBytes)} and exceeds the {FormatSize(maxBytes)} limit. " +
        "Reduce the payload (e.g. pagination or filter parameters) and try again.";

    /// <summary>
    /// Sizes below 1 MiB print in KB with at most one decimal, so 1536 gives "1.5 KB". Larger sizes
    /// print in MB, so 10,485,760 gives "10 MB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / (1024.0 * 1024.0):0.#} MB";

    /// <summary>
    /// Every failure shares this shape: status 0, the "Error" phrase, an empty header map and a
    /// null body, with the message in the error field.
    /// </summary>
    private static ProxyResponseDto CreateErrorResponse(string error, long elapsedMs)
    {
        return new ProxyResponseDto(
            0,
            "Error",
            new Dictionary<string, string>(),
            null,
            elapsedMs,
            error);
    }
}
