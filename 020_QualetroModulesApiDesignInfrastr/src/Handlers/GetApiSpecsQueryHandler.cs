/*
 * Returns one page of a project's API specifications, the project's total spec count, and each
 * listed spec's latest published version number. The project public id and organization id are
 * first turned into an internal project id through the projects context, and that id filters every
 * later query. Three queries then run in order: a count, a page ordered by name, and a grouped
 * lookup of published versions for only the page's ids. The rows are joined in memory by spec id
 * to build the DTOs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecs;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetApiSpecsQueryHandler
    : IQueryHandler<GetApiSpecsQuery, ApiSpecListDto>
{
    /// <summary>
    /// Upper bound on page size. Take is clamped to 1..500, so a Take of 0 returns 1 row and 10000
    /// returns 500.
    /// </summary>
    private const int MaxTake = 500;

    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetApiSpecsQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ApiSpecListDto> Handle(
        GetApiSpecsQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // This count uses the same project filter but no Skip or Take, so it covers the whole
        // project rather than just the requested page.
        var totalCount = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId)
            .CountAsync(cancellationToken);

        var page = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId)
            .OrderBy(s => s.Name)
            .ThenBy(s => s.Id)
            .Skip(request.Skip)
            .Take(Math.Clamp(request.Take, 1, MaxTake))
            .Select(s => new
            {
                s.Id,
                s.PublicId,
                s.Name,
                s.Version,
                s.OpenApiVersion,
                s.Description,
                s.BasePath,
                s.CreatedAt,
                s.ModifiedAt,
                s.RowVersion
            })
            .ToListAsync(cancellationToken);

        // Only ids from the current page feed the version lookup, so versions are fetched just for
        // the rows being returned.
        var specIds = page.Select(s => s.Id).ToList();

        // For each spec with at least one Published version, this takes the VersionNumber with the
        // latest PublishedAt. Specs with no published version get no entry at all.
        var latestPublishedBySpec = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v =>
                specIds.Contains(v.ApiSpecificationId) &&
                v.Status == VersionStatus.Published)
            .GroupBy(v => v.ApiSpecificationId)
            .Select(g => new
            {
                ApiSpecificationId = g.Key,
                VersionNumber = g
                    .OrderByDescending(v => v.PublishedAt)
                    .Select(v => v.VersionNumber)
                    .First()
            })
            .ToListAsync(cancellationToken);

        var latestByKey = latestPublishedBySpec
            .ToDictionary(x => x.ApiSpecificationId, x => x.VersionNumber);

        var items = page
            .Select(s => new ApiSpecDto(
                s.PublicId,
                s.Name,
                s.Version,
                s.OpenApiVersion,
                s.Description,
                s.BasePath,
                s.CreatedAt,
                s.ModifiedAt,
                Convert.ToBase64String(s.RowVersion),
                latestByKey.GetValueOrDefault(s.Id)))
            .ToList();

        return new ApiSpecListDto(items, totalCount);
    }
}
