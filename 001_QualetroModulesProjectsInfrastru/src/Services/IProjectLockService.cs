namespace Qualetro.Modules.Projects.Infrastructure.Services;

using Qualetro.Modules.Billing.Domain.Enums;

/// <summary>
/// Lock / unlock projects to enforce a payment-driven plan cap.
/// </summary>
public interface IProjectLockService
{
    /// <summary>
    /// Bring the organization's project locks in line with
    /// <paramref name="newTier"/>.
    /// </summary>
    Task ReconcileLocksForTierAsync(
        long              organizationId,
        PlanTier          newTier,
        string            reason,
        CancellationToken ct = default);

    /// <summary>
    /// Recompute the organization's effective tier and bring the project
    /// locks in line with it.
    /// </summary>
    Task ReconcileLocksToEffectiveTierAsync(
        long              organizationId,
        string            reason,
        CancellationToken ct = default);
}
