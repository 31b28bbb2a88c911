/*
 * Lists the endpoints that use one response component of an API specification, optionally narrowed
 * to one version. The handler resolves the project id, then loads the specification and requested
 * version in one query, then checks the component. It then joins the component's live endpoint
 * responses to matching endpoints. Missing specification, version or component each raise
 * NotFoundException with its own code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentUsage;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetResponseComponentUsageQueryHandler : IQueryHandler<GetResponseComponentUsageQuery, ComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetResponseComponentUsageQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageDto> Handle(GetResponseComponentUsageQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version lookup is a subquery inside the projection, so the specification and version
        // resolve in one round trip. VersionId is null both when no version was requested and when
        // the requested one does not belong to this specification.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue ? _dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id).Select(v => (long?)v.Id).FirstOrDefault() : (long?)null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Separates those two null cases: a requested version that found nothing is an error,
        // while no requested version means endpoints from every version count.
        if (request.VersionPublicId.HasValue && !spec.VersionId.HasValue) throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var versionId = spec.VersionId;

        var responseComponent = await _dbContext.ResponseComponents.AsNoTracking()
            .Where(rc => rc.PublicId == request.ResponseComponentPublicId && rc.ApiSpecificationId == spec.Id && !rc.IsDeleted)
            .Select(rc => new { rc.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (responseComponent == null) throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");

        // The inner join keeps only responses whose endpoint is in this specification and, when a
        // version is given, in that version. An endpoint with two matching responses appears
        // twice.
        var refs = await _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.ResponseComponentId == responseComponent.Id && !r.IsDeleted)
            .Join(
                _dbContext.Endpoints.Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted && (!versionId.HasValue || e.SpecVersionId == versionId.Value)),
                r => r.EndpointId,
                e => e.Id,
                (r, e) => new { EndpointPublicId = e.PublicId, Method = e.Method, Path = e.Path })
            .OrderBy(u => u.Path)
            .ThenBy(u => u.Method)
            .ToListAsync(cancellationToken);

        // The method is lowercased, so a value whose text is Get becomes get.
        var items = refs.Select(u => new ComponentUsageItemDto(u.EndpointPublicId, u.Method.ToString().ToLowerInvariant(), u.Path)).ToList();

        // The total is the list length, since no paging is applied.
        return new ComponentUsageDto(items, items.Count);
    }
}
