/*
 * Lists the endpoints that use one request body component within a specification, optionally
 * narrowed to a single version. The handler resolves the project id, then the specification and
 * the requested version id in a single query, then the component, and finally joins endpoint
 * request bodies to endpoints. A NotFoundException is raised when the specification, the requested
 * version or the component lookup comes back empty.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentUsage;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetRequestBodyComponentUsageQueryHandler : IQueryHandler<GetRequestBodyComponentUsageQuery, ComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetRequestBodyComponentUsageQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageDto> Handle(GetRequestBodyComponentUsageQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version lookup runs as a subquery inside the spec query. VersionId is therefore null
        // both when no version was asked for and when the requested version belongs to another
        // spec, and the check below tells these two cases apart.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId != null
                ? _dbContext.SpecVersions
                    .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                    .Select(v => (long?)v.Id)
                    .FirstOrDefault()
                : (long?)null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var versionId = spec.VersionId;
        if (request.VersionPublicId != null && versionId == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The component must belong to the resolved spec and not be soft-deleted. Only its
        // internal Id is fetched, for use in the join.
        var requestBodyComponent = await _dbContext.RequestBodyComponents
            .AsNoTracking()
            .Where(rbc => rbc.PublicId == request.RequestBodyComponentPublicId
                          && rbc.ApiSpecificationId == spec.Id
                          && !rbc.IsDeleted)
            .Select(rbc => new { rbc.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (requestBodyComponent == null)
            throw new NotFoundException("Request body component not found.", "REQUEST_BODY_COMPONENT_NOT_FOUND");

        // Deleted request bodies and deleted endpoints are left out. With no version given,
        // endpoints from every version of the spec match, and sorting by Path then Method happens
        // in the database.
        var usages = await _dbContext.EndpointRequestBodies
            .AsNoTracking()
            .Where(rb => rb.RequestBodyComponentId == requestBodyComponent.Id && !rb.IsDeleted)
            .Join(_dbContext.Endpoints
                    .Where(e => e.ApiSpecificationId == spec.Id
                                && !e.IsDeleted
                                && (versionId == null || e.SpecVersionId == versionId.Value)),
                rb => rb.EndpointId,
                e => e.Id,
                (rb, e) => new { e.PublicId, e.Method, e.Path })
            .OrderBy(u => u.Path)
            .ThenBy(u => u.Method)
            .ToListAsync(cancellationToken);

        // The method enum is lowercased, so a Post value becomes "post". The count is simply the
        // item count, since there is no paging.
        var items = usages
            .Select(u => new ComponentUsageItemDto(u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path))
            .ToList();

        return new ComponentUsageDto(items, items.Count);
    }
}
