/*
 * Tax ID validation states; Pending is value 0, the default.
 */
namespace Qualetro.Modules.Billing.Domain.Enums;

public enum TaxIdStatus
{
    Pending,
    Valid,
    Invalid,
    Unavailable
}
