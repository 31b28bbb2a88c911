using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Integration event fired when a trial converts to a paid subscription.
/// </summary>
public record TrialConvertedEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    /// <summary>
    /// Records the trial tier only; the paid plan it converted into is not part of this event.
    /// </summary>
    public required PlanTier TrialTier { get; init; }
}
