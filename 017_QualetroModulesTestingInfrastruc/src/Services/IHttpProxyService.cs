/*
 * Sends an HTTP request given a URL and method and returns a ProxyResponseDto; every call needs a
 * timeout, a ReadOnlyTargetGuard and a cancellation token.
 */
using System.Net;

using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IHttpProxyService
{
    /// <summary>
    /// Redirect following and SSL verification default to true; NTLM credentials and a response
    /// body size cap default to null.
    /// </summary>
    Task<ProxyResponseDto> ExecuteRequestAsync(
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
        int? maxResponseBodySize = null);

    /// <summary>
    /// Takes the same core inputs as ExecuteRequestAsync but has no NTLM or size-cap parameters.
    /// </summary>
    Task<ProxyResponseDto> ExecuteRequestWithTimingAsync(
        string url,
        string method,
        Dictionary<string, string>? headers,
        string? body,
        int timeoutSeconds,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken,
        bool followRedirects = true,
        bool verifySsl = true);
}
