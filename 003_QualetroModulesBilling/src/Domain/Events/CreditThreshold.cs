/*
 * Credit usage thresholds whose underlying values equal the percentage in each name.
 */
namespace Qualetro.Modules.Billing.Domain.Events;

public enum CreditThreshold
{
    Info50 = 50,
    Warning80 = 80,
    Critical95 = 95,
    Blocked100 = 100
}
