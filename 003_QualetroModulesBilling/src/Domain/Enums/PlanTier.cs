/*
 * Plan tiers in declared order, Free through Enterprise, with underlying values 0 to 3.
 */
namespace Qualetro.Modules.Billing.Domain.Enums;

public enum PlanTier
{
    Free,
    Starter,
    Pro,
    Enterprise
}
