/*
 * Subscription lifecycle states; underlying values follow declaration order, with Active as 0.
 */
namespace Qualetro.Modules.Billing.Domain.Enums;

public enum SubscriptionStatus
{
    Active,
    PastDue,
    Canceled,
    Trialing,
    Incomplete
}
