using System.Diagnostics;
using Qualetro.Modules.Security.Domain.Scanning;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>
/// The scanners' transport: the named client <see cref="ClientName"/> over SsrfGuard's protected
/// handler, at most <c>maxConcurrent</c> requests at once with a delay before each, and no
/// mutating request to a read-only environment. Failures come back as transport errors.
/// </summary>
public sealed class HttpScanClient(IHttpClientFactory httpClientFactory) : IHttpScanClient
{
    public const string ClientName = "SecurityScan";
    private const int EvidenceBodyChars = 500;

    private SemaphoreSlim _gate = new(4);
    private int _requestDelayMs;
    private ReadOnlyTargetGuard _readOnlyTarget = ReadOnlyTargetGuard.None;

    public void Configure(int maxConcurrent, int requestDelayMs, ReadOnlyTargetGuard readOnlyTarget)
    {
        _gate = new SemaphoreSlim(Math.Max(1, maxConcurrent));
        _requestDelayMs = Math.Max(0, requestDelayMs);
        _readOnlyTarget = readOnlyTarget;
    }

    public async Task<ScanHttpResponse> SendAsync(HttpRequestMessage request, CancellationToken ct, bool captureBody = true)
    {
        var method = request.Method.Method;
        var rawRequest = $"{method} {request.RequestUri}";
        if (_readOnlyTarget.Blocks(method))
            return Error(rawRequest, _readOnlyTarget.BlockedMessage(method), TimeSpan.Zero);

        await _gate.WaitAsync(ct);
        var watch = Stopwatch.StartNew();
        try
        {
            if (_requestDelayMs > 0)
                await Task.Delay(_requestDelayMs, ct);
            var client = httpClientFactory.CreateClient(ClientName);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var body = captureBody ? await response.Content.ReadAsStringAsync(ct) : null;
            var headers = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(h => h.Key, h => h.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
            var rawResponse = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
                + (body is null ? "" : "\n\n" + (body.Length > EvidenceBodyChars ? body[..EvidenceBodyChars] : body));
            return new ScanHttpResponse(response.StatusCode, headers, body, watch.Elapsed, rawRequest, rawResponse, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or SsrfBlockedException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return Error(rawRequest, ex.Message, watch.Elapsed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static ScanHttpResponse Error(string rawRequest, string message, TimeSpan elapsed) =>
        new(null, new Dictionary<string, string[]>(), null, elapsed, rawRequest, null, message);
}
