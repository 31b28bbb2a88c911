using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Per-rule limiter, in addition to the org-level limiter. Check and increment happen together, so
/// a rejected request still goes through the counting call.
/// </summary>
public interface IRateLimiter
{
    /// <summary>
    /// Check if the request passes the rate limit and increment the counter.
    /// Uses ruleId as the bucket key when no key is provided.
    /// </summary>
    RateLimitResult CheckAndIncrement(long ruleId, RateLimitConfig config);

    /// <summary>
    /// Reset rate limit counter for a specific rule.
    /// </summary>
    void Reset(long ruleId);

    /// <summary>
    /// Reset all rate limit counters.
    /// </summary>
    void ResetAll();
}
