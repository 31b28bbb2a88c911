/*
 * Lists the non-deleted endpoints of one API specification whose responses use a given header
 * component. The project public id is resolved first, then the specification is loaded within that
 * project. An optional version public id is resolved in the same query. A missing specification,
 * version or header component throws NotFoundException, each with its own code. Matches come from
 * joining response headers to endpoint responses and endpoints, then are deduplicated and sorted
 * by path and method.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentUsage;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderComponentUsageQueryHandler : IQueryHandler<GetHeaderComponentUsageQuery, ComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetHeaderComponentUsageQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageDto> Handle(GetHeaderComponentUsageQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version subquery yields null both when no version was requested and when the
        // requested one does not belong to this specification; the check further down tells these
        // apart.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue 
                ? _dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id).Select(v => (long?)v.Id).FirstOrDefault()
                : (long?)null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Without this check an unmatched version would leave versionId null, and the endpoint
        // filter below would then search all versions.
        if (request.VersionPublicId.HasValue && !spec.VersionId.HasValue)
            throw new NotFoundException("Spec version not found.", "VERSION_NOT_FOUND");

        var versionId = spec.VersionId;

        var headerComponent = await _dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => h.PublicId == request.HeaderComponentPublicId && h.ApiSpecificationId == spec.Id && !h.IsDeleted)
            .Select(h => new { h.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (headerComponent == null)
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        // Distinct collapses an endpoint that uses the header in several responses, such as its
        // 200 and 404, into one item.
        var usages = await _dbContext.ResponseHeaders
            .AsNoTracking()
            .Where(rh => rh.HeaderComponentId == headerComponent.Id && rh.EndpointResponseId != null)
            .Join(_dbContext.EndpointResponses, rh => rh.EndpointResponseId, er => (long?)er.Id, (rh, er) => new { er.EndpointId })
            .Join(_dbContext.Endpoints.Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted && (!versionId.HasValue || e.SpecVersionId == versionId.Value)),
                x => x.EndpointId, e => e.Id, (x, e) => new { e.PublicId, e.Method, e.Path })
            .Distinct()
            .OrderBy(u => u.Path).ThenBy(u => u.Method)
            .ToListAsync(cancellationToken);

        // The enum name is lowercased, so Get becomes "get"; the total is simply the list length,
        // with no paging.
        var items = usages.Select(u => new ComponentUsageItemDto(u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path)).ToList();
        return new ComponentUsageDto(items, items.Count);
    }
}
