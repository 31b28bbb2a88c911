using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Integration event fired when a new trial subscription starts.
/// </summary>
public record TrialStartedEvent : IntegrationEvent
{
    /// <summary>
    /// Required members must be set at construction, so a trial event can never be published
    /// without its organization.
    /// </summary>
    public required long OrganizationId { get; init; }
    public required PlanTier TrialTier { get; init; }
    public required DateTime ExpiresAt { get; init; }
}
