using Qualetro.Modules.Documentation.Contracts.Dtos;

namespace Qualetro.Modules.Documentation.Contracts;

// Cross-module entitlement-quota counting surface for the Documentation
// module.
public interface IDocumentationModule
{
    // Counts active custom pages across every Documentation version owned
    // by the caller's organization. Used to enforce the custom pages
    // entitlement quota.
    Task<int> GetCustomPageCountAsync(long organizationId, CancellationToken cancellationToken = default);

    // Counts non-deleted custom domains owned by the calling organization.
    // Used to enforce the custom domains entitlement quota.
    Task<int> GetCustomDomainCountAsync(long organizationId, CancellationToken cancellationToken = default);

    // Returns the snapshot rows that point at the given spec and are no
    // longer active. Used to decide whether the spec can be deleted:
    //   • non-empty result → block the delete
    //   • empty result     → safe to delete
    Task<IReadOnlyList<DocSnapshotDriftRowDto>> GetStaleSnapshotsForSpecAsync(
        long organizationId,
        long specId,
        CancellationToken cancellationToken = default);
}
