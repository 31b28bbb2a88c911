namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Outcome of an org-wide rate-limit check: whether the request is admitted, the requests left in
/// the window, the plan's per-second limit and, when rejected, the wait in milliseconds.
/// </summary>
public record OrgRateLimitResult(bool IsAllowed, int Remaining, int Limit, long RetryAfterMs);
