/*
 * Maturity tiers in ascending declared order, Bronze being zero.
 */
namespace Qualetro.Modules.ServiceCatalog.Domain.Enums;

public enum MaturityLevel
{
    Bronze,
    Silver,
    Gold,
    Platinum,
}
