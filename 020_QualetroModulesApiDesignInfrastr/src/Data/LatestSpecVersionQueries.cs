/*
 * Builds reusable EF Core queries over spec versions. LatestVersionIds composes a server-side
 * subquery of one version id per spec. ResolveBaselineVersionIdAsync finds the published version
 * to diff against. Both queries skip soft-deleted versions.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data;

public static class LatestSpecVersionQueries
{
    /// <summary>
    /// One "latest" version per spec: newest Published by PublishedAt, else newest Draft/InReview by CreatedAt.
    /// </summary>
    public static IQueryable<long> LatestVersionIds(ApiDesignDbContext dbContext, IQueryable<long> specIdsQuery)
    {
        // This groups published versions by spec and keeps the id with the highest PublishedAt.
        // For example, a spec with published v3 and a newer Draft v4 yields v3.
        var publishedLatest = dbContext.SpecVersions
            .Where(v => specIdsQuery.Contains(v.ApiSpecificationId)
                        && v.Status == VersionStatus.Published
                        && !v.IsDeleted)
            .GroupBy(v => v.ApiSpecificationId)
            .Select(g => g.OrderByDescending(v => v.PublishedAt).First().Id);

        // This lists the specs that have any live published version. The working query below uses
        // it to exclude those specs.
        var specsWithPublished = dbContext.SpecVersions
            .Where(v => specIdsQuery.Contains(v.ApiSpecificationId)
                        && v.Status == VersionStatus.Published
                        && !v.IsDeleted)
            .Select(v => v.ApiSpecificationId)
            .Distinct();

        // This branch covers only specs with no published version and takes the newest Draft or
        // Review version by CreatedAt. For example, Drafts v1 and v2 yield v2. A spec with no
        // version in these statuses yields nothing.
        var workingLatest = dbContext.SpecVersions
            .Where(v => specIdsQuery.Contains(v.ApiSpecificationId)
                        && !specsWithPublished.Contains(v.ApiSpecificationId)
                        && (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Review)
                        && !v.IsDeleted)
            .GroupBy(v => v.ApiSpecificationId)
            .Select(g => g.OrderByDescending(v => v.CreatedAt).First().Id);

        // The two branches cover disjoint sets of specs, so Union returns at most one id per spec.
        return publishedLatest.Union(workingLatest);
    }

    /// <summary>Previous release for diff: newest published version other than <paramref name="excludeVersionId"/>.</summary>
    public static async Task<long?> ResolveBaselineVersionIdAsync(
        ApiDesignDbContext dbContext,
        long specId,
        long excludeVersionId,
        CancellationToken cancellationToken)
    {
        // Ordering falls back to CreatedAt when PublishedAt is null. The query returns null when
        // no other published version exists, and AsNoTracking skips change tracking for this read.
        return await dbContext.SpecVersions.AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId
                        && v.Status == VersionStatus.Published
                        && !v.IsDeleted
                        && v.Id != excludeVersionId)
            .OrderByDescending(v => v.PublishedAt ?? v.CreatedAt)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
