/*
 * Counts cache hits and misses with atomic increments, so concurrent callers need no lock;
 * ReadAndReset returns the totals since the previous call and zeroes them, so each call reports
 * one window.
 */
namespace Qualetro.Shared.Caching;

/// <inheritdoc />
public sealed class CacheHitRateTracker : ICacheHitRateTracker
{
    private long _hits;
    private long _misses;

    /// <inheritdoc />
    public void RecordHit() => System.Threading.Interlocked.Increment(ref _hits);

    /// <inheritdoc />
    public void RecordMiss() => System.Threading.Interlocked.Increment(ref _misses);

    /// <inheritdoc />
    public (long Hits, long Misses) ReadAndReset() =>
        (
            Hits: System.Threading.Interlocked.Exchange(ref _hits, 0),
            Misses: System.Threading.Interlocked.Exchange(ref _misses, 0)
        );
}
