namespace Qualetro.Modules.Billing.Domain.Enums;

/// <summary>
/// Records who scheduled a pending change, so that origin can be handled differently later.
/// </summary>
public enum PendingChangeOrigin
{
    /// <summary>
    /// User-initiated plan change scheduled at period end (e.g. downgrade through the API).
    /// </summary>
    Manual,

    /// <summary>
    /// Seat-auto-sync downgrade scheduled when seats fell under the tier floor.
    /// </summary>
    SeatAutoSync
}
