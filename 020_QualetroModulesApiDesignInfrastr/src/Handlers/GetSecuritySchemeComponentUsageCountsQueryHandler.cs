/*
 * Counts, for each live security scheme component of an API specification, how many live endpoint
 * links refer to it, keyed by the component's public id. The project is resolved first, then the
 * spec is looked up within that project, together with the requested version of that spec if one
 * is given. Components and endpoints are narrowed to that version when one is given. Link rows are
 * then grouped per component, and components with no links get zero.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSecuritySchemeComponentUsageCountsQueryHandler : IQueryHandler<GetSecuritySchemeComponentUsageCountsQuery, ComponentUsageCountsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSecuritySchemeComponentUsageCountsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageCountsDto> Handle(GetSecuritySchemeComponentUsageCountsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue
                ? _dbContext.SpecVersions
                    .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                    .Select(v => (long?)v.Id)
                    .FirstOrDefault()
                : (long?)null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // A version that was asked for but not found leaves VersionId null, so this check
        // separates that case from a request with no version.
        if (request.VersionPublicId.HasValue && !spec.VersionId.HasValue)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var scQuery = _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(sc => sc.ApiSpecificationId == spec.Id && !sc.IsDeleted);

        if (spec.VersionId.HasValue)
            scQuery = scQuery.Where(sc => sc.SpecVersionId == spec.VersionId.Value);

        var versionId = spec.VersionId;
        var endpointIds = _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted && (versionId == null || e.SpecVersionId == versionId!.Value))
            .Select(e => e.Id);

        var counts = await _dbContext.EndpointSecuritySchemes
            .AsNoTracking()
            .Where(es => !es.IsDeleted && endpointIds.Contains(es.EndpointId))
            .GroupBy(es => es.SecuritySchemeComponentId)
            .Select(g => new { ComponentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ComponentId, x => x.Count, cancellationToken);

        var list = await scQuery
            .Select(sc => new { sc.Id, sc.PublicId })
            .ToListAsync(cancellationToken);

        // Only components in the list appear, so counts for any other component id are dropped; a
        // component with no live links maps to 0, and one linked from three endpoints maps to 3.
        return new ComponentUsageCountsDto(list.ToDictionary(c => c.PublicId, c => counts.GetValueOrDefault(c.Id, 0)));
    }
}
