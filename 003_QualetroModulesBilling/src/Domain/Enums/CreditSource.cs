namespace Qualetro.Modules.Billing.Domain.Enums;

/// <summary>
/// Kinds of credit grant. The last two are one-time grants, not per period.
/// </summary>
public enum CreditSource
{
    Included,
    Rollover,
    TopUp,
    Overage,
    /// <summary>
    /// A one-time, signup-time credit grant tied to a trial the org has not (yet) paid for.
    /// </summary>
    TrialGrant,
    /// <summary>
    /// A one-time signup grant on the lifetime Pro tier.
    /// </summary>
    LifetimeGrant
}
