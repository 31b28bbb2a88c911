/*
 * Limits requests per rule id with an in-process sliding window. Each rule gets a counter that
 * holds the timestamps of its accepted requests. CheckAndIncrement locks that counter, drops
 * timestamps older than the window, and then either refuses the call or records it. Reset and
 * ResetAll discard counters, so the next call starts from zero.
 */
using System.Collections.Concurrent;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Services;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public record RateLimitConfig(int MaxRequests, RateLimitWindow Window);

public class RateLimiter : IRateLimiter
{
    /// <summary>
    /// Holds one counter per rule id, created on first use. The dictionary makes lookup
    /// thread-safe, while the lock on each counter serialises access to its list.
    /// </summary>
    private readonly ConcurrentDictionary<long, SlidingWindowCounter> _counters = new();

    public RateLimitResult CheckAndIncrement(long ruleId, RateLimitConfig config)
    {
        var windowDuration = GetWindowDuration(config.Window);
        var now = DateTimeOffset.UtcNow;

        var counter = _counters.GetOrAdd(ruleId, _ => new SlidingWindowCounter());

        lock (counter)
        {
            counter.CleanupOldRequests(now, windowDuration);

            var currentCount = counter.GetCount();
            var remaining = Math.Max(0, config.MaxRequests - currentCount);
            // The reset time is the oldest kept timestamp plus the window, or now plus the window
            // when none remain. It is taken before this request is added.
            var resetTime = counter.GetResetTime(now, windowDuration);
            var resetEpochSeconds = resetTime.ToUnixTimeSeconds();

            if (currentCount >= config.MaxRequests)
            {
                return new RateLimitResult(false, 0, config.MaxRequests, resetEpochSeconds);
            }

            counter.AddRequest(now);
            // remaining was computed before this request was added, so one is subtracted. With
            // MaxRequests 3 and two kept requests, remaining is 1 and the result reports 0 left.
            return new RateLimitResult(true, remaining - 1, config.MaxRequests, resetEpochSeconds);
        }
    }

    public void Reset(long ruleId)
    {
        _counters.TryRemove(ruleId, out _);
    }

    public void ResetAll()
    {
        _counters.Clear();
    }

    /// <summary>
    /// Any window value not listed falls back to one minute.
    /// </summary>
    private static TimeSpan GetWindowDuration(RateLimitWindow window) => window switch
    {
        RateLimitWindow.PerSecond => TimeSpan.FromSeconds(1),
        RateLimitWindow.PerMinute => TimeSpan.FromMinutes(1),
        RateLimitWindow.PerHour => TimeSpan.FromHours(1),
        _ => TimeSpan.FromMinutes(1)
    };

    private class SlidingWindowCounter
    {
        private readonly List<DateTimeOffset> _requests = [];

        public void AddRequest(DateTimeOffset timestamp)
        {
            _requests.Add(timestamp);
        }

        public void CleanupOldRequests(DateTimeOffset now, TimeSpan windowDuration)
        {
            var cutoff = now - windowDuration;
            _requests.RemoveAll(r => r < cutoff);
        }

        public int GetCount()
        {
            return _requests.Count;
        }

        public DateTimeOffset GetResetTime(DateTimeOffset now, TimeSpan windowDuration)
        {
            if (_requests.Count == 0)
            {
                return now + windowDuration;
            }

            var oldestRequest = _requests.Min();
            return oldestRequest + windowDuration;
        }
    }
}
