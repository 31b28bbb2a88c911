namespace Qualetro.Shared.Caching;

/// <summary>
/// Counts cache hits and misses between reads, for hit-rate telemetry.
/// </summary>
public interface ICacheHitRateTracker
{
    void RecordHit();

    void RecordMiss();

    /// <summary>Returns the counts since the last call and resets them to zero.</summary>
    (long Hits, long Misses) ReadAndReset();
}
