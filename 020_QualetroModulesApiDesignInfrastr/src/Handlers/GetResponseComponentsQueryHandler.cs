/*
 * Returns the response components of one API specification, optionally narrowed to one version, as
 * a list DTO. The project is resolved from the request's project and organization IDs. The
 * specification must belong to that project, and the version to that specification. Each failed
 * lookup throws NotFoundException. Deleted components are left out, results are sorted by name,
 * and each row version is sent as a Base64 string.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetResponseComponentsQueryHandler : IQueryHandler<GetResponseComponentsQuery, ResponseComponentListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetResponseComponentsQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ResponseComponentListDto> Handle(GetResponseComponentsQuery request, CancellationToken cancellationToken)
    {
        // The returned project ID filters the specification lookup, so a specification from
        // another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the Id is read, so no full specification entity is loaded.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Null means no version filter, and components from every version of the specification are
        // returned.
        long? versionId = null;
        if (request.VersionPublicId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        var query = _dbContext.ResponseComponents
            .AsNoTracking()
            .Where(rc => rc.ApiSpecificationId == spec.Id && !rc.IsDeleted);

        if (versionId.HasValue)
        {
            query = query.Where(rc => rc.SpecVersionId == versionId.Value);
        }

        // Sorting and projection run in the database; the Base64 conversion below happens in
        // memory after the list is loaded.
        var items = await query
            .OrderBy(rc => rc.Name)
            .Select(rc => new
            {
                rc.PublicId,
                rc.Name,
                rc.Description,
                rc.ContentType,
                rc.CreatedAt,
                rc.ModifiedAt,
                rc.IsDeprecated,
                rc.RowVersion
            })
            .ToListAsync(cancellationToken);

        var dtos = items.Select(rc => new ResponseComponentDto(
            rc.PublicId,
            rc.Name,
            rc.Description,
            rc.ContentType,
            rc.CreatedAt,
            rc.ModifiedAt,
            rc.IsDeprecated,
            Convert.ToBase64String(rc.RowVersion)
        )).ToList();

        // The count is the number of items returned, since the query has no paging.
        return new ResponseComponentListDto(dtos, dtos.Count);
    }
}
