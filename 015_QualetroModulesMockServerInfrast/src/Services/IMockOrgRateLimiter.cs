namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Org-wide request throttle, separate from the per-rule limiter. Checking and incrementing happen
/// in a single call, so every checked request also counts against the limit.
/// </summary>
public interface IMockOrgRateLimiter
{
    /// <summary>
    /// Check if an organization has exceeded its mock request rate limit.
    /// Returns immediately if no limit is configured (zero limit = unlimited).
    /// Increments the rate counter for this request.
    /// </summary>
    ValueTask<OrgRateLimitResult> CheckAndIncrementAsync(long organizationId);
}
