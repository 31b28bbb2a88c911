namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Outcome of a per-rule rate-limit check: whether the request is admitted, how many requests
/// remain in the window, the configured maximum and when the window resets (Unix seconds).
/// </summary>
public record RateLimitResult(bool IsAllowed, int Remaining, int Limit, long ResetEpochSeconds);
