/*
 * Injects simulated failures into an HTTP response, choosing the failure by error type and firing
 * it by a percentage chance. It either writes a JSON error body with a 5xx status, waits and then
 * drops the connection, or drops it at once. SimulateAsync returns true when it has taken over the
 * request and false when the caller should go on normally.
 */
using Microsoft.AspNetCore.Http;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public class ErrorSimulator : IErrorSimulator
{
    private const int TimeoutDelayMs = 30_000;

    public async Task<bool> SimulateAsync(HttpContext context, ErrorSimulationType errorType, int? probability)
    {
        if (errorType == ErrorSimulationType.None)
            return false;

        // A null probability, or any value of 100 or more, always fires. Next(100) yields 0 to 99,
        // so a probability of 30 fires only on draws 0 to 29, about 30% of calls. Zero or negative
        // never fires.
        if (probability.HasValue && probability.Value < 100)
        {
            if (Random.Shared.Next(100) >= probability.Value)
                return false;
        }

        switch (errorType)
        {
            case ErrorSimulationType.ServerError500:
                await WriteErrorResponseAsync(context, 500, "Internal Server Error", "Simulated server error");
                return true;

            case ErrorSimulationType.BadGateway502:
                await WriteErrorResponseAsync(context, 502, "Bad Gateway", "Simulated bad gateway error");
                return true;

            case ErrorSimulationType.ServiceUnavailable503:
                // The header is set before the body is written, because headers can no longer
                // change once the response has started.
                context.Response.Headers.RetryAfter = "30";
                await WriteErrorResponseAsync(context, 503, "Service Unavailable", "Simulated service unavailable");
                return true;

            case ErrorSimulationType.GatewayTimeout504:
                await WriteErrorResponseAsync(context, 504, "Gateway Timeout", "Simulated gateway timeout");
                return true;

            case ErrorSimulationType.Timeout:
                // If the client disconnects during the wait, Task.Delay throws a cancellation
                // exception, so the method ends with that exception instead of returning true.
                await Task.Delay(TimeoutDelayMs, context.RequestAborted);
                context.Abort();
                return true;

            case ErrorSimulationType.ConnectionReset:
                context.Abort();
                return true;

            default:
                return false;
        }
    }

    private static async Task WriteErrorResponseAsync(HttpContext context, int statusCode, string error, string message)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";

        // The $$ raw string keeps single braces as literal JSON, and only {{...}} is interpolated.
        var body = $$"""
        {
            "error": "{{error}}",
            "message": "{{message}}",
            "statusCode": {{statusCode}},
            "simulated": true
        }
        """;

        await context.Response.WriteAsync(body);
    }
}
