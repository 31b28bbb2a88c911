/*
 * Limit thresholds; unlike CreditThreshold, the underlying values are 0 and 1, not the
 * percentages.
 */
namespace Qualetro.Modules.Billing.Domain.Events;

public enum LimitThreshold
{
    Warning80,
    Reached100
}
