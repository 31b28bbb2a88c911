namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Monthly quota check. The Redis counter is only an estimate between drains, so results may be
/// slightly stale until the next stats snapshot.
/// </summary>
public interface IMockUsageLimitGuard
{
    /// <summary>
    /// Check if an organization is approaching or exceeding its monthly mock limit.
    /// </summary>
    Task<MockUsageLimitResult> CheckAsync(long organizationId, CancellationToken ct = default);

    /// <summary>
    /// Optimistically increment the user-facing monthly usage counter in Redis
    /// so the hot path doesn't have to round-trip SQL on every request.
    /// The writer's background drain is the source of truth and overwrites
    /// this on the next stats snapshot.
    /// </summary>
    void IncrementLocal(long organizationId);
}
