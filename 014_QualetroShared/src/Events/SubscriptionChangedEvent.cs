/*
 * Integration event for a plan change, carrying the old and new tiers plus a status, all as
 * strings.
 */
namespace Qualetro.Shared.Events;

public record SubscriptionChangedEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    public required string NewPlanTier { get; init; }
    public required string OldPlanTier { get; init; }
    public required string Status { get; init; }
}
