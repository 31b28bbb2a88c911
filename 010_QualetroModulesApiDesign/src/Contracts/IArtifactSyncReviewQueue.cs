namespace Qualetro.Modules.ApiDesign.Contracts;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;

/// <summary>
/// Cross-module seam for Artifact Sync Review: enqueue, resolve and list review rows.
/// </summary>
public interface IArtifactSyncReviewQueue
{
    /// <summary>
    /// Enqueues a single review row.
    /// </summary>
    Task EnqueueAsync(
        long organizationId,
        long projectId,
        long apiSpecificationId,
        long specVersionId,
        ArtifactSurface surface,
        Guid artifactPublicId,
        string artifactName,
        string changeKind,
        string? description,
        string? endpointPath = null,
        string? endpointMethod = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the review rows for the supplied artifact.
    /// </summary>
    Task ResolveForArtifactAsync(
        ArtifactSurface surface,
        Guid artifactPublicId,
        long? resolvedBy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the open review rows of the supplied project.
    /// </summary>
    Task<IReadOnlyList<ArtifactSyncReviewDto>> GetOpenForProjectAsync(
        long projectId,
        CancellationToken cancellationToken = default);
}
