/*
 * Answers a usage query for one security-scheme component by resolving the project from its public
 * id, then the specification inside that project, an optional version inside that specification,
 * and the non-deleted component inside that specification. Each spec, version or component lookup
 * that finds nothing throws NotFoundException with its own code, so later steps can rely on
 * earlier ids. Non-deleted links to the component are then inner-joined to the spec's non-deleted
 * endpoints, narrowed to the version when one was given. They are returned sorted by path and
 * method, together with their count.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Returns the list of endpoints in the resolved (spec, version) that reference a given security-scheme component via <c>EndpointSecurityScheme</c>.
/// </summary>
public class GetSecuritySchemeComponentUsageQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext) : IQueryHandler<GetSecuritySchemeComponentUsageQuery, ComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;

    public async Task<ComponentUsageDto> Handle(GetSecuritySchemeComponentUsageQuery request, CancellationToken cancellationToken)
    {
        // 1. Resolve project
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // 2. Resolve spec and version (if provided)
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new
            {
                s.Id,
                VersionId = request.VersionPublicId.HasValue
                    ? _dbContext.SpecVersions
                        .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                        .Select(v => (long?)v.Id)
                        .FirstOrDefault()
                    : (long?)null
            })
            .FirstOrDefaultAsync(cancellationToken);

        // The spec lookup is filtered by project id, so a spec public id that belongs to another
        // project also ends here.
        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Null only when no version was requested; the endpoint filter below then spans every
        // version of the spec. A requested version that isn't in this spec is not found.
        long? versionId = spec.VersionId;
        if (request.VersionPublicId.HasValue && !versionId.HasValue)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // 3. Resolve security-scheme component
        var securitySchemeComponent = await _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(sc => sc.PublicId == request.SecuritySchemeComponentPublicId
                 && sc.ApiSpecificationId == spec.Id
                 && !sc.IsDeleted)
            .Select(sc => new { sc.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // The component must belong to the resolved spec and not be deleted. A component from
        // another spec of the same project is reported as not found.
        if (securitySchemeComponent == null)
            throw new NotFoundException("Security scheme component not found.", "SECURITY_SCHEME_COMPONENT_NOT_FOUND");

        // 4. Walk-up query
        var items = await _dbContext.EndpointSecuritySchemes
            .AsNoTracking()
            .Where(es => es.SecuritySchemeComponentId == securitySchemeComponent.Id && !es.IsDeleted)
            .Join(_dbContext.Endpoints.Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted &&
                    (!versionId.HasValue || e.SpecVersionId == versionId.Value)),
                  es => es.EndpointId,
                  e => e.Id,
                  (es, e) => new { e.PublicId, e.Method, e.Path })
            .OrderBy(e => e.Path)
            .ThenBy(e => e.Method)
            .ToListAsync(cancellationToken);

        // Mapping runs in memory after ToListAsync, so the method's text form can be lowercased,
        // e.g. "GET" becomes "get".
        var dtos = items.Select(u => new ComponentUsageItemDto(
            u.PublicId,
            u.Method.ToString().ToLowerInvariant(),
            u.Path
        )).ToList();

        // The total is the length of the returned list, with no paging. When nothing references
        // the component, the result is an empty list with count 0.
        return new ComponentUsageDto(dtos, dtos.Count);
    }
}
