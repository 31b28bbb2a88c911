namespace Qualetro.Modules.Billing.Domain.Services;

/// <summary>
/// Compares only the tiers of the two plans.
/// </summary>
public enum PlanChangeDirection
{
    /// <summary>Target plan is higher tier.</summary>
    Upgrade,

    /// <summary>Target plan is lower tier.</summary>
    Downgrade,

    /// <summary>Target equals current tier.</summary>
    NoChange
}
