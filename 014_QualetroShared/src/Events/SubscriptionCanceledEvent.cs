/*
 * Integration event for a canceled subscription, recording the prior plan tier and Stripe
 * subscription id.
 */
namespace Qualetro.Shared.Events;

public record SubscriptionCanceledEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    public required string PreviousPlanTier { get; init; }
    public required string StripeSubscriptionId { get; init; }
}
