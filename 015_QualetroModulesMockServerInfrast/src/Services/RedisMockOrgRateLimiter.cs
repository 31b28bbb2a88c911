/*
 * Enforces a per-organization requests-per-second limit shared across instances through a Redis
 * sorted set, which one Lua script checks and updates atomically on each call. The limit comes
 * from a per-organization cache that is refreshed in the background from the billing module. Until
 * the first refresh succeeds, the cache holds int.MaxValue, which skips Redis and allows every
 * request. When a Redis call throws, the check is delegated to the injected fallback limiter and a
 * warning is logged at most once a minute.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Contracts;
using StackExchange.Redis;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Redis-backed per-organization sliding-window rate limiter with an in-memory fallback when Redis is unavailable.
/// </summary>
public sealed class RedisMockOrgRateLimiter : IMockOrgRateLimiter
{
    private static readonly TimeSpan PlanLimitTtl = TimeSpan.FromMinutes(5);

    private const string KeyPrefix = "mockratelimit:org:";
    private static readonly int WindowDurationMs = 1000; // 1 second sliding window
    private static readonly TimeSpan DegradedLogInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The script's arguments are now in ms, the window in ms, the limit and a unique member.
    /// Entries scored at or below now minus the window are removed. If the remaining count reaches
    /// the limit, the script returns denied along with the ms until the oldest entry leaves the
    /// window. Otherwise it adds the member and sets the key to expire one second after the window.
    /// The returned count is the number before this request was added.
    /// </summary>
    private const string SlidingWindowCheckAndIncrementScript = @"
local cutoff = tonumber(ARGV[1]) - tonumber(ARGV[2])
redis.call('ZREMRANGEBYSCORE', KEYS[1], 0, cutoff)
local count = redis.call('ZCARD', KEYS[1])
if count >= tonumber(ARGV[3]) then
  local oldest = redis.call('ZRANGE', KEYS[1], 0, 0, 'WITHSCORES')
  local retry = 0
  if #oldest >= 2 then
    retry = math.floor(tonumber(oldest[2]) + tonumber(ARGV[2]) - tonumber(ARGV[1]))
    if retry < 0 then retry = 0 end
  end
  return {0, count, retry}
end
redis.call('ZADD', KEYS[1], ARGV[1], ARGV[4])
redis.call('PEXPIRE', KEYS[1], tonumber(ARGV[2]) + 1000)
return {1, count, 0}
";

    private readonly IConnectionMultiplexer _multiplexer;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RedisMockOrgRateLimiter> _logger;
    private readonly IMockOrgRateLimiter _fallback;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, PlanCache> _plans = new();
    private readonly Lock _logLock = new();
    private DateTime _lastDegradedLogUtc = DateTime.MinValue;

    public RedisMockOrgRateLimiter(
        IConnectionMultiplexer multiplexer,
        IServiceScopeFactory scopeFactory,
        ILogger<RedisMockOrgRateLimiter> logger,
        IMockOrgRateLimiter inMemoryFallback)
    {
        _multiplexer = multiplexer ?? throw new ArgumentNullException(nameof(multiplexer));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _fallback = inMemoryFallback ?? throw new ArgumentNullException(nameof(inMemoryFallback));
        _logger.LogInformation("[MockOrgRateLimiter] using Redis backend (per-org sliding window)");
    }

    public async ValueTask<OrgRateLimitResult> CheckAndIncrementAsync(long organizationId)
    {
        var planCache = GetOrRefreshPlan(organizationId);

        // int.MaxValue marks an unlimited or not yet loaded plan, so Redis is not consulted.
        if (planCache.Limit == int.MaxValue)
            return new OrgRateLimitResult(true, int.MaxValue, int.MaxValue, 0);

        try
        {
            return await RedisCheckAndIncrementAsync(organizationId, planCache.Limit);
        }
        catch (RedisException ex)
        {
            LogDegraded(ex, "check-and-increment", organizationId);
            return await _fallback.CheckAndIncrementAsync(organizationId);
        }
    }

    private async Task<OrgRateLimitResult> RedisCheckAndIncrementAsync(long organizationId, int limit)
    {
        var db = _multiplexer.GetDatabase();
        var now = DateTimeOffset.UtcNow;
        var nowMs = now.ToUnixTimeMilliseconds();
        // The GUID suffix keeps members distinct when several requests land in the same
        // millisecond, because a sorted set would otherwise merge them.
        var member = $"{nowMs}:{Guid.NewGuid():N}";

        var result = await db.ScriptEvaluateAsync(
            SlidingWindowCheckAndIncrementScript,
            [KeyPrefix + organizationId],
            [nowMs, WindowDurationMs, limit, member]);

        if (result.IsNull)
            return new OrgRateLimitResult(true, limit, limit, 0);

        var values = (RedisResult[])result!;
        var allowed = (int)values[0] == 1;
        var count = (int)values[1];
        var retryAfterMs = (long)values[2];

        // count is taken before the insert, so with limit 10 and 3 entries already in the window
        // the result reports 7 remaining.
        if (allowed)
            return new OrgRateLimitResult(true, Math.Max(0, limit - count), limit, 0);

        // Retry-after is raised to at least 1 ms, because the script can return 0.
        return new OrgRateLimitResult(false, 0, limit, Math.Max(1, retryAfterMs));
    }

    private PlanCache GetOrRefreshPlan(long organizationId)
    {
        var cache = _plans.GetOrAdd(organizationId, _ => new PlanCache());

        // The refresh is not awaited, so this call and others keep using the cached limit until it
        // completes.
        if (DateTime.UtcNow - cache.LastRefreshUtc > PlanLimitTtl)
            _ = RefreshPlanAsync(organizationId, cache);

        return cache;
    }

    private async Task RefreshPlanAsync(long organizationId, PlanCache plan)
    {
        // A zero timeout makes concurrent refreshes for the same organization give up at once
        // instead of queueing.
        if (!await plan.RefreshLock.WaitAsync(0))
            return;
        try
        {
            // The age is checked again inside the semaphore because a refresh that just finished
            // may already have updated the timestamp.
            if (DateTime.UtcNow - plan.LastRefreshUtc <= PlanLimitTtl)
                return;

            using var scope = _scopeFactory.CreateScope();
            var billing = scope.ServiceProvider.GetRequiredService<IBillingModule>();
            var tier = await billing.GetEffectiveTierAsync(organizationId);
            plan.Limit = tier.Limits.MaxMockRequestsPerSecond;
            plan.LastRefreshUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // LastRefreshUtc is left unchanged on failure, so the next call past the TTL tries
            // again.
            _logger.LogWarning(ex, "[MockOrgRateLimiter] Failed to refresh plan for org {OrgId}, using cached value", organizationId);
        }
        finally
        {
            plan.RefreshLock.Release();
        }
    }

    /// <summary>Rate-limited warning — at most once per interval — so a Redis blip can't flood logs.</summary>
    private void LogDegraded(RedisException ex, string operation, long organizationId)
    {
        // Only the timestamp check is under the lock; the log write happens outside it.
        using (_logLock.EnterScope())
        {
            var now = DateTime.UtcNow;
            if (now - _lastDegradedLogUtc < DegradedLogInterval) return;
            _lastDegradedLogUtc = now;
        }
        _logger.LogWarning(ex,
            "[MockOrgRateLimiter] Redis unavailable during {Operation} for org {OrgId} — falling back to per-instance in-memory limiter.",
            operation, organizationId);
    }

    private sealed class PlanCache
    {
        public int Limit = int.MaxValue;
        public DateTime LastRefreshUtc = DateTime.MinValue;
        public readonly SemaphoreSlim RefreshLock = new(1, 1);
    }
}
