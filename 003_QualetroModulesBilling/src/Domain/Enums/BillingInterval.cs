/*
 * Billing period choice; Monthly has underlying value 0, Annual 1.
 */
namespace Qualetro.Modules.Billing.Domain.Enums;

public enum BillingInterval
{
    Monthly,
    Annual
}
