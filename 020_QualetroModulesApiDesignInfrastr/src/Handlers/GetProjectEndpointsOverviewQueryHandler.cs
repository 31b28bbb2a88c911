/*
 * Builds a read-only overview of the endpoints in a project's latest specification versions, one
 * page at a time. The project's internal id is resolved from its public id and organization, then
 * ProjectComponentsOverview.ResolveAsync supplies the scope of specifications and latest versions
 * that filters the endpoint query. Rows come back in a stable order by path, method and id, with
 * one extra row fetched to tell whether more exist. Rows sharing a method and path template within
 * the page are put into duplicate groups, and each row is enriched with its specification and
 * version details.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectEndpointsOverview;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectEndpointsOverviewQueryHandler : IQueryHandler<GetProjectEndpointsOverviewQuery, ProjectEndpointsOverviewDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetProjectEndpointsOverviewQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ProjectEndpointsOverviewDto> Handle(
        GetProjectEndpointsOverviewQuery request,
        CancellationToken cancellationToken)
    {
        // The organization id is passed together with the project public id, so the project is
        // resolved only within that organization.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var scope = await ProjectComponentsOverview.ResolveAsync(
            _dbContext,
            projectId,
            cancellationToken);
        // Without a scope there is nothing to list, so the result is an empty page with no
        // duplicates and MaxRows echoed back.
        if (scope is null)
        {
            return Empty(request.MaxRows);
        }

        // Page-window query: we only ever materialize `MaxRows + 1` rows for
        // the response builder.
        var rows = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e =>
                scope.SpecIds.Contains(e.ApiSpecificationId)
                && e.SpecVersionId.HasValue
                && scope.LatestVersionIds.Contains(e.SpecVersionId.Value))
            .OrderBy(e => e.Path)
            .ThenBy(e => e.Method)
            .ThenBy(e => e.Id)
            .Take(request.MaxRows + 1)
            .Select(EndpointDtoMapper.OverviewRowProjection)
            .ToListAsync(cancellationToken);

        // The query took MaxRows + 1 rows, so the extra row only signals more data; with MaxRows
        // 50 and 51 rows returned, hasMore is true and the 51st row is dropped.
        var hasMore = rows.Count > request.MaxRows;
        if (hasMore)
        {
            rows.RemoveRange(request.MaxRows, rows.Count - request.MaxRows);
        }

        // Trimming happens first, so duplicate groups only cover rows in the returned page; group
        // ids are looked up by row PublicId.
        var (duplicates, groupIdByRowId) = ProjectComponentsOverview.BuildDuplicateGroups(
            rows,
            row => EndpointPathTemplate.DuplicateKey(row.Method, row.Path),
            row => row.PublicId);

        var dtos = rows
            .Select(row =>
            {
                // The spec lookup uses the indexer and fails on a missing key, while a missing
                // version only leaves the version fields null.
                var spec = scope.SpecsById[row.ApiSpecificationId];
                var version = row.SpecVersionId.HasValue
                    ? scope.VersionsById.GetValueOrDefault(row.SpecVersionId.Value)
                    : null;
                return new ProjectEndpointOverviewRowDto(
                    row.PublicId,
                    spec.PublicId,
                    spec.Name,
                    version?.PublicId,
                    version?.VersionNumber,
                    row.Path,
                    row.Method,
                    row.Summary,
                    row.OperationId,
                    EndpointDtoMapper.ParseTags(row.TagsJson),
                    row.IsDeprecated,
                    row.ParameterCount,
                    row.ResponseCount,
                    groupIdByRowId.TryGetValue(row.PublicId, out var groupId) ? groupId : null);
            })
            .ToList();

        // The count is the number of rows in this page, not a total across the project.
        return new ProjectEndpointsOverviewDto(dtos, dtos.Count, hasMore, request.MaxRows, duplicates);
    }

    private static ProjectEndpointsOverviewDto Empty(int maxRows)
        => new([], 0, false, maxRows, []);
}
