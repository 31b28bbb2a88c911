/*
 * Integration event for a failed subscription payment, identifying the Stripe customer and invoice
 * involved.
 */
namespace Qualetro.Shared.Events;

public record SubscriptionPaymentFailedEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    public required string StripeCustomerId { get; init; }
    public required string InvoiceId { get; init; }
}
