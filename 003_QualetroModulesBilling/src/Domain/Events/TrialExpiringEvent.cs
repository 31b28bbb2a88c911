using Qualetro.Shared.Events;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Integration event fired when a trial is about to expire.
/// </summary>
public record TrialExpiringEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    /// <summary>
    /// Paired with ExpiresAt so handlers can message the countdown without recomputing it from the
    /// current time.
    /// </summary>
    public required int DaysRemaining { get; init; }
    public required DateTime ExpiresAt { get; init; }
}
