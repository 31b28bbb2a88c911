/*
 * Builds one page of an organization's published APIs. It reads projects from the projects
 * database and specifications, versions and endpoints from the API design database. A
 * specification qualifies only if it has a published version whose publish target is set and is
 * not export-only, and that also matches the requested target when one is given. The total is
 * counted before paging. Each row on the page carries its newest qualifying version, and endpoint
 * counts for those versions come from a single grouped query. Rows are then mapped to summary DTOs
 * keyed by public ids.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrganizationApis;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrganizationApisQueryHandler(
    ApiDesignDbContext dbContext,
    Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetOrganizationApisQuery, OrganizationApiListDto>
{
    public async Task<OrganizationApiListDto> Handle(GetOrganizationApisQuery request, CancellationToken cancellationToken)
    {
        // Deleted projects are excluded. Both ids are kept because specifications reference the
        // internal Id, while the DTO exposes PublicId.
        var projectIds = await projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => new { p.Id, p.PublicId })
            .ToListAsync(cancellationToken);

        // With no projects, an empty list with a zero total is returned and no specification
        // queries run.
        if (projectIds.Count == 0)
            return new OrganizationApiListDto([], 0);

        var projectIdList = projectIds.Select(p => p.Id).ToList();
        var projectIdToPublicId = projectIds.ToDictionary(p => p.Id, p => p.PublicId);

        var specQuery = dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIdList.Contains(s.ProjectId) && !s.IsDeleted);

        var publishTargetFilter = request.PublishTarget;
        // This predicate must stay identical to the one in the Latest subquery. Because they
        // match, every specification that passes here has a non-null Latest, which the
        // null-forgiving accesses further down rely on.
        specQuery = specQuery.Where(s => dbContext.SpecVersions.Any(v =>
            v.ApiSpecificationId == s.Id &&
            v.Status == Qualetro.Modules.ApiDesign.Domain.Enums.VersionStatus.Published &&
            v.PublishTarget != null &&
            v.PublishTarget != Qualetro.Modules.ApiDesign.Domain.Enums.PublishTarget.ExportOnly &&
            (publishTargetFilter == null ||
             v.PublishTarget == publishTargetFilter)));

        // The count runs before Skip and Take, so the total covers all pages, not just this one.
        var totalCount = await specQuery.CountAsync(cancellationToken);

        if (totalCount == 0)
            return new OrganizationApiListDto([], 0);

        var paginated = await specQuery
            .OrderBy(s => s.Name).ThenBy(s => s.Id)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.ProjectId,
                SpecPublicId = s.PublicId,
                s.Name,
                s.Description,
                s.PublicSlug,
                s.LogoUrl,
                Latest = dbContext.SpecVersions
                    .Where(v => v.ApiSpecificationId == s.Id &&
                                v.Status == Qualetro.Modules.ApiDesign.Domain.Enums.VersionStatus.Published &&
                                v.PublishTarget != null &&
                                v.PublishTarget != Qualetro.Modules.ApiDesign.Domain.Enums.PublishTarget.ExportOnly &&
                                (publishTargetFilter == null ||
                                 v.PublishTarget == publishTargetFilter))
                    .OrderByDescending(v => v.PublishedAt)
                    .Select(v => new { v.Id, v.VersionNumber, v.PublishedAt, v.PublishTarget, v.PublicId })
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        var versionIds = paginated
            .Select(p => p.Latest!.Id)
            .ToList();

        // Versions with no endpoints produce no group, so they are missing from the dictionary and
        // the lookup below defaults them to zero.
        var endpointCountByVersion = await dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.SpecVersionId != null && versionIds.Contains(e.SpecVersionId.Value))
            .GroupBy(e => e.SpecVersionId!.Value)
            .Select(g => new { VersionId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
        var countByVersionId = endpointCountByVersion.ToDictionary(x => x.VersionId, x => x.Count);

        var items = paginated.Select(p =>
        {
            var version = p.Latest!;
            var endpointCount = countByVersionId.GetValueOrDefault(version.Id, 0);
            // This key is always present, because specifications were filtered to the projects
            // loaded above.
            var projectId = projectIdToPublicId[p.ProjectId];
            // Without a stored slug, the name is lowercased and only spaces become hyphens, so
            // "Payments API" becomes "payments-api".
            var slug = p.PublicSlug ?? p.Name.ToLowerInvariant().Replace(' ', '-');
            // Export-only never reaches here because of the filter; any other target falls back to
            // "internal".
            var publishTargetStr = version.PublishTarget switch
            {
                Qualetro.Modules.ApiDesign.Domain.Enums.PublishTarget.Internal => "internal",
                Qualetro.Modules.ApiDesign.Domain.Enums.PublishTarget.Public => "public",
                _ => "internal"
            };
            return new OrganizationApiSummaryDto(
                slug,
                p.Name,
                p.Description,
                version.VersionNumber,
                version.PublishedAt,
                p.LogoUrl,
                endpointCount,
                publishTargetStr,
                projectId,
                p.SpecPublicId,
                version.PublicId);
        }).ToList();

        // Items hold only this page, while totalCount is the full number of matching
        // specifications.
        return new OrganizationApiListDto(items, totalCount);
    }
}
