namespace Qualetro.Modules.Billing.Domain.Constants;

public static class BillingConstants
{
    /// <summary>
    /// Minimum seat count for Enterprise plans.
    /// </summary>
    public const int EnterpriseMinimumSeats = 25;
}
