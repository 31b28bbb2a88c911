/*
 * Counts how many live endpoint parameters reference each live parameter component of an API
 * specification, optionally limited to one version. The handler resolves the project, then looks
 * up the specification and the requested version in one query, throwing NotFoundException when
 * either is missing. It then counts references grouped by component and reports every component by
 * its public id, with zero for components that have no references.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetParameterComponentUsageCountsQueryHandler : IQueryHandler<GetParameterComponentUsageCountsQuery, ComponentUsageCountsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetParameterComponentUsageCountsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageCountsDto> Handle(GetParameterComponentUsageCountsQuery request, CancellationToken cancellationToken)
    {
        // Scopes the specification lookup to this project, so a specification from another project
        // is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version is resolved in a subquery of the same query. VersionId is null when no
        // version was requested or when the requested version does not belong to this
        // specification.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue
                ? _dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id).Select(v => (long?)v.Id).FirstOrDefault()
                : null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Tells a missing version apart from a request that names no version.
        if (request.VersionPublicId.HasValue && !spec.VersionId.HasValue)
            throw new NotFoundException("Specification version not found.", "VERSION_NOT_FOUND");

        var componentsQuery = _dbContext.ParameterComponents
            .AsNoTracking()
            .Where(p => p.ApiSpecificationId == spec.Id && !p.IsDeleted);

        if (spec.VersionId.HasValue)
            componentsQuery = componentsQuery.Where(p => p.SpecVersionId == spec.VersionId.Value);

        var versionId = spec.VersionId;
        // This query is not run here; Contains later nests it in the count query. With a null
        // versionId, endpoints of every version are included.
        var endpointIds = _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted && (versionId == null || e.SpecVersionId == versionId))
            .Select(e => e.Id);

        // Keys are internal component ids; components with no references get no entry.
        var counts = await _dbContext.EndpointParameters
            .AsNoTracking()
            .Where(ep => !ep.IsDeleted && ep.ParameterComponentId != null && endpointIds.Contains(ep.EndpointId))
            .GroupBy(ep => ep.ParameterComponentId!.Value)
            .Select(g => new { ComponentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ComponentId, x => x.Count, cancellationToken);

        var components = await componentsQuery.Select(pc => new { pc.Id, pc.PublicId }).ToListAsync(cancellationToken);

        // For example, a component referenced by three parameters maps to 3 and an unreferenced
        // one maps to 0. Counted ids outside componentsQuery are dropped.
        return new ComponentUsageCountsDto(
            components.ToDictionary(c => c.PublicId, c => counts.GetValueOrDefault(c.Id, 0)));
    }
}
