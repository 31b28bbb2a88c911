using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Integration event fired when a trial subscription expires without conversion.
/// </summary>
public record TrialExpiredEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    /// <summary>
    /// Carries the tier that was trialled, not the tier the organization falls back to.
    /// </summary>
    public required PlanTier TrialTier { get; init; }
}
