/*
 * Trial states; Active is value 0 and so the default.
 */
namespace Qualetro.Modules.Billing.Domain.Enums;

public enum TrialStatus
{
    Active,
    Expired,
    Converted
}
