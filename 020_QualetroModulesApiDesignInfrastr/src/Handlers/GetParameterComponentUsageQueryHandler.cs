/*
 * Lists the endpoints of one API specification that use a given parameter component, optionally
 * limited to one specification version. The project is resolved first, then the specification
 * within that project, then the non-deleted component within that specification. Each failed
 * lookup throws NotFoundException with its own code. The component's live endpoint parameters are
 * then joined to the specification's live endpoints, and the result carries the sorted usages and
 * their count.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentUsage;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetParameterComponentUsageQueryHandler : IQueryHandler<GetParameterComponentUsageQuery, ComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetParameterComponentUsageQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageDto> Handle(GetParameterComponentUsageQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version id is fetched in the same query. It is null both when no version was
        // requested and when the requested version belongs to another specification or does not
        // exist.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue
                ? _dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id).Select(v => (long?)v.Id).FirstOrDefault()
                : (long?)null })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var versionId = spec.VersionId;
        // A requested version that resolved to null is distinguished here from "no version
        // requested".
        if (request.VersionPublicId.HasValue && !versionId.HasValue)
            throw new NotFoundException("Specification version not found.", "VERSION_NOT_FOUND");

        var parameterComponent = await _dbContext.ParameterComponents
            .AsNoTracking()
            .Where(p => p.PublicId == request.ParameterComponentPublicId
                        && p.ApiSpecificationId == spec.Id
                        && !p.IsDeleted)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Parameter component not found.", "PARAMETER_COMPONENT_NOT_FOUND");

        // With no version, endpoints from every version of the specification are included.
        // Distinct keeps an endpoint once even if several of its parameter rows reference the
        // component.
        var usages = await _dbContext.EndpointParameters
            .AsNoTracking()
            .Where(ep => ep.ParameterComponentId == parameterComponent.Id && !ep.IsDeleted)
            .Join(
                _dbContext.Endpoints.Where(e => e.ApiSpecificationId == spec.Id
                    && !e.IsDeleted
                    && (!versionId.HasValue || e.SpecVersionId == versionId.Value)),
                ep => ep.EndpointId,
                e => e.Id,
                (ep, e) => new { e.PublicId, e.Method, e.Path })
            .Distinct()
            .OrderBy(u => u.Path)
            .ThenBy(u => u.Method)
            .ToListAsync(cancellationToken);

        var items = usages
            .Select(u => new ComponentUsageItemDto(u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path))
            .ToList();

        return new ComponentUsageDto(items, items.Count);
    }
}
