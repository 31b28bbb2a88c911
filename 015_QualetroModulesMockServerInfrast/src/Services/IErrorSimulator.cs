using Microsoft.AspNetCore.Http;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Applies configured fault injection before a mock response is produced, letting the middleware
/// stop the pipeline early.
/// </summary>
public interface IErrorSimulator
{
    /// <summary>
    /// Simulates an error or delay, optionally writing a response to <paramref name="context"/> and
    /// returning <c>true</c> so the middleware short-circuits. Returns <c>false</c> when no error is
    /// triggered (probability miss, or error type that is not handled in the middleware).
    /// </summary>
    Task<bool> SimulateAsync(HttpContext context, ErrorSimulationType errorType, int? probability);
}
