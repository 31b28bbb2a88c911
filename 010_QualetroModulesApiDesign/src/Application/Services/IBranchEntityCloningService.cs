using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Application.Services;

/// <summary>
/// Service for cloning SpecEntities to branch-specific snapshots for branch isolation.
/// </summary>
public interface IBranchEntityCloningService
{
    /// <summary>
    /// Clones all SpecEntities from a SpecVersion to a SpecBranchSnapshot for branch isolation.
    /// Called when creating a new branch to ensure the branch has its own independent entity set.
    /// </summary>
    Task<SpecBranchSnapshot> CloneEntitiesToBranchAsync(long specVersionId, long branchId, CancellationToken ct);
}
