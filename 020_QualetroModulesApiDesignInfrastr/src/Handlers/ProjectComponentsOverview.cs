/*
 * Gathers a project's non-deleted API specifications and their latest versions into a lookup
 * scope, and groups rows that share a key into numbered duplicate groups. ResolveAsync returns
 * null when the project has no specifications or no latest versions, so callers must handle a
 * missing scope. BuildDuplicateGroups is generic over the row type and needs only selectors for
 * the key and the public id.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

internal static class ProjectComponentsOverview
{
    public static async Task<ProjectComponentsOverviewScope?> ResolveAsync(
        ApiDesignDbContext dbContext,
        long projectId,
        CancellationToken cancellationToken)
    {
        var specifications = await dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id, s.PublicId, s.Name })
            .ToListAsync(cancellationToken);

        // Returning null here skips the version query for projects with nothing to report.
        if (specifications.Count == 0)
        {
            return null;
        }

        var sectionIds = specifications.Select(s => s.Id).ToList();

        // The specification filter is passed again as a query rather than as the loaded id list.
        var latestVersionIdsQuery = LatestSpecVersionQueries.LatestVersionIds(
            dbContext,
            dbContext.ApiSpecifications
                .Where(s => s.ProjectId == projectId && !s.IsDeleted)
                .Select(s => s.Id));
        var versions = await dbContext.SpecVersions.AsNoTracking()
            .Where(v => latestVersionIdsQuery.Contains(v.Id))
            .Select(v => new { v.Id, v.PublicId, v.VersionNumber })
            .ToListAsync(cancellationToken);

        if (versions.Count == 0)
        {
            return null;
        }

        var versionIds = versions.Select(v => v.Id).ToList();
        var specByVersionId = specifications.ToDictionary(
            s => s.Id,
            s => new OverviewSpec(s.PublicId, s.Name));
        var versionById = versions.ToDictionary(
            v => v.Id,
            v => new OverviewVersion(v.PublicId, v.VersionNumber));

        return new ProjectComponentsOverviewScope(sectionIds, versionIds, specByVersionId, versionById);
    }

    public static (List<DuplicateGroupDto> Groups, Dictionary<Guid, int> GroupNumberByOperationPublicId) BuildDuplicateGroups<TRow>(
        IReadOnlyList<TRow> rows,
        Func<TRow, string> keySelector,
        Func<TRow, Guid> idSelector)
    {
        var groups = new List<DuplicateGroupDto>();
        var groupNumberByOperationPublicId = new Dictionary<Guid, int>();

        // Null or empty keys are dropped, and keys are compared case-sensitively. Only keys shared
        // by two or more rows form a group, and groups are ordered by key so their numbering is
        // stable. Example: keys "a", "a", "b" give one group numbered 1 that holds two ids.
        var groupedKeys = rows
            .Select(row => (key: keySelector(row), id: idSelector(row)))
            .Where(x => !string.IsNullOrEmpty(x.key))
            .GroupBy(x => x.key, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .OrderBy(g => g.Key, StringComparer.Ordinal);

        var groupNumber = 1;
        foreach (var g in groupedKeys)
        {
            var publicIds = g.Select(x => x.id).ToList();
            groups.Add(new DuplicateGroupDto(groupNumber, g.Key, publicIds.Count, publicIds));
            foreach (var publicId in publicIds)
            {
                // If an id appears under several keys, the later group's number overwrites the
                // earlier one.
                groupNumberByOperationPublicId[publicId] = groupNumber;
            }
            groupNumber++;
        }

        return (groups, groupNumberByOperationPublicId);
    }
}
