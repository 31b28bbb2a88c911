namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

/// <summary>
/// De-/Re-Provisioning eines SCIM-Members.
/// </summary>
public interface IMemberDeprovisioningService
{
    /// <summary>
    /// Deprovisioniert ein Member.
    /// </summary>
    /// <param name="organizationMemberId">Die aufzulösende OM-Row.</param>
    /// <param name="actorUserId">
    /// SCIM-Service-Account bzw. Admin-User-Id. Beim Service-Account → null.
    /// </param>
    /// <param name="source">z.B. "scim:agentId".</param>
    /// <param name="cancellationToken">CancellationToken.</param>
    Task DeprovisionAsync(
        long organizationMemberId,
        long? actorUserId,
        string source,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reaktiviert ein Member.
    /// </summary>
    Task ReactivateAsync(
        long organizationMemberId,
        long? actorUserId,
        CancellationToken cancellationToken);
}
