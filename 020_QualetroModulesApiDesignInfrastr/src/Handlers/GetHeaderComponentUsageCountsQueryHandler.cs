/*
 * Builds a map from each header component's public id to the number of response headers that
 * reference it, for one API specification within a project. The project id is resolved first, then
 * the specification and an optional version are looked up together in one query. A missing
 * specification or version raises a NotFoundException. Non-deleted components of the
 * specification, narrowed to the version when one matches, are then paired in memory with
 * reference counts grouped from response headers.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderComponentUsageCountsQueryHandler : IQueryHandler<GetHeaderComponentUsageCountsQuery, ComponentUsageCountsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetHeaderComponentUsageCountsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageCountsDto> Handle(GetHeaderComponentUsageCountsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version lookup is a correlated subquery inside the specification projection, so only
        // versions whose ApiSpecificationId is this specification can match; any other version id
        // yields a null VersionId.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new
            {
                s.Id,
                VersionId = request.VersionPublicId != null
                    ? _dbContext.SpecVersions
                        .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                        .Select(v => (long?)v.Id)
                        .FirstOrDefault()
                    : (long?)null
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var componentsQuery = _dbContext.HeaderComponents
            .AsNoTracking()
            .Where(hc => hc.ApiSpecificationId == spec.Id && !hc.IsDeleted);

        // A version id that matches no version of this specification leaves VersionId null and is
        // reported as not found. When no version is given, components of every version are
        // counted.
        if (request.VersionPublicId != null && spec.VersionId == null)
            throw new NotFoundException("Specification version not found.", "VERSION_NOT_FOUND");

        if (spec.VersionId != null)
            componentsQuery = componentsQuery.Where(hc => hc.SpecVersionId == spec.VersionId);

        // Counts are grouped over every response header that references a component, not only this
        // specification's; only the ids of the selected components are read back below.
        var usageCounts = await _dbContext.ResponseHeaders
            .AsNoTracking()
            .Where(rh => rh.HeaderComponentId != null)
            .GroupBy(rh => rh.HeaderComponentId!.Value)
            .Select(g => new { ComponentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ComponentId, x => x.Count, cancellationToken);

        var components = await componentsQuery
            .Select(hc => new { hc.Id, hc.PublicId })
            .ToListAsync(cancellationToken);

        // A component that no header references gets 0, since its id is absent from usageCounts. A
        // duplicate PublicId would make ToDictionary throw.
        var result = components.ToDictionary(
            c => c.PublicId,
            c => usageCounts.GetValueOrDefault(c.Id, 0));

        return new ComponentUsageCountsDto(result);
    }
}
