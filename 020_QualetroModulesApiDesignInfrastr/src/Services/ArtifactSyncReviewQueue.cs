/*
 * Keeps a database-backed queue of artifact sync reviews, where a review counts as open while its
 * ResolvedAt is null. Enqueueing adds a review only if no open one exists for the same surface,
 * artifact and change kind. Resolving closes every open review for an artifact, whatever its
 * change kind. The project query lists the open reviews as DTOs. Both write methods save straight
 * away through the injected context.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class ArtifactSyncReviewQueue(ApiDesignDbContext dbContext) : IArtifactSyncReviewQueue
{
    public async Task EnqueueAsync(
        long organizationId, long projectId, long apiSpecificationId, long specVersionId,
        ArtifactSurface surface, Guid artifactPublicId, string artifactName,
        string changeKind, string description,
        string? endpointPath = null, string? endpointMethod = null,
        CancellationToken cancellationToken = default)
    {
        // Acts as the duplicate check: an open review matching on surface, artifact and change
        // kind blocks a new one. Resolved reviews do not count, so the same change can be queued
        // again after it is resolved.
        var exists = await dbContext.ArtifactSyncReviews.AnyAsync(
            r => r.Surface == surface && r.ArtifactPublicId == artifactPublicId
                 && r.ChangeKind == changeKind && r.ResolvedAt == null,
            cancellationToken);
        if (exists) return;

        dbContext.ArtifactSyncReviews.Add(ArtifactSyncReview.Create(
            organizationId, projectId, apiSpecificationId, specVersionId,
            surface, artifactPublicId, artifactName, changeKind, description,
            endpointPath, endpointMethod));
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task ResolveForArtifactAsync(
        ArtifactSurface surface, Guid artifactPublicId, long? resolvedBy,
        CancellationToken cancellationToken = default)
    {
        var open = await dbContext.ArtifactSyncReviews
            .Where(r => r.Surface == surface && r.ArtifactPublicId == artifactPublicId
                        && r.ResolvedAt == null)
            .ToListAsync(cancellationToken);
        // Returns without saving when nothing is open.
        if (open.Count == 0) return;
        // Resolve changes tracked entities, so the SaveChangesAsync below persists them through
        // change tracking.
        foreach (var review in open) review.Resolve(resolvedBy);
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ArtifactSyncReviewDto>> GetOpenForProjectAsync(
        long projectId, CancellationToken cancellationToken = default)
    {
        // The query is read-only and only projects to DTOs, so tracking is off. Results are
        // grouped by endpoint path, then surface.
        return await dbContext.ArtifactSyncReviews
            .AsNoTracking()
            .Where(r => r.ProjectId == projectId && r.ResolvedAt == null)
            .OrderBy(r => r.EndpointPath).ThenBy(r => r.Surface)
            .Select(r => new ArtifactSyncReviewDto(
                r.PublicId, r.Surface, r.ArtifactPublicId, r.ArtifactName,
                r.ChangeKind, r.Description, r.EndpointPath, r.EndpointMethod,
                r.DetectedAt))
            .ToListAsync(cancellationToken);
    }
}
