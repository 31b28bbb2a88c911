using Microsoft.AspNetCore.Http;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Shared.Security;

/// <summary>
/// Thrown by <see cref="SsrfGuard"/> when an outbound target is not allowed or resolves to a
/// loopback, link-local, or private address and must be refused.
/// </summary>
public sealed class SsrfBlockedException : QualetroException
{
    /// <summary>
    /// These surface as a client error (400) with a stable code rather than as a server failure.
    /// </summary>
    private const string DefaultCode = "SSRF_BLOCKED";
    private const int DefaultStatusCode = StatusCodes.Status400BadRequest;

    public SsrfBlockedException(string message) : base(message, DefaultCode, DefaultStatusCode)
    {
    }
}
