/*
 * Tax exemption modes; None, with value 0, is the default.
 */
namespace Qualetro.Modules.Billing.Domain.Enums;

public enum TaxExempt
{
    None,
    Exempt,
    Reverse
}
