namespace Qualetro.Modules.Billing.Domain.Enums;

/// <summary>
/// A Pending change still needs to reach Stripe. Failed is left for manual handling.
/// </summary>
public enum StripeSyncStatus
{
    /// <summary>
    /// DB and Stripe are in agreement for the current pending change.
    /// </summary>
    Synced,

    /// <summary>
    /// Stripe API call failed or was skipped at scheduling time.
    /// </summary>
    Pending,

    /// <summary>
    /// Synchronization gave up. Requires manual investigation.
    /// </summary>
    Failed
}
