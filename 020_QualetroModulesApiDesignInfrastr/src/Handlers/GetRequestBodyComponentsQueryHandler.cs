/*
 * Lists the request body components of one API specification, resolving the project from its
 * public and organization IDs, then the specification within that project, then an optional
 * version within that specification. Each lookup is read-only and narrows the next, so a
 * specification or version outside the caller's project ends in a NotFoundException rather than
 * data. Matching undeleted rows are read sorted by name and mapped to DTOs with their row version
 * encoded as Base64.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetRequestBodyComponentsQueryHandler : IQueryHandler<GetRequestBodyComponentsQuery, RequestBodyComponentListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetRequestBodyComponentsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<RequestBodyComponentListDto> Handle(GetRequestBodyComponentsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on both the public ID and the project ID keeps a specification from another
        // project from being found, even if its public ID is known.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Stays null when no version is requested, and then components from every version of the
        // specification are returned.
        long? versionId = null;
        if (request.VersionPublicId is not null)
        {
            var version = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (version is null)
                throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        var query = _dbContext.RequestBodyComponents
            .AsNoTracking()
            .Where(rbc => rbc.ApiSpecificationId == spec.Id && !rbc.IsDeleted);

        if (versionId is not null)
            query = query.Where(rbc => rbc.SpecVersionId == versionId.Value);

        var bodies = await query
            .OrderBy(rbc => rbc.Name)
            .Select(rbc => new
            {
                rbc.PublicId,
                rbc.Name,
                rbc.Required,
                rbc.Description,
                rbc.ContentType,
                rbc.CreatedAt,
                rbc.ModifiedAt,
                rbc.IsDeprecated,
                rbc.RowVersion
            })
            .ToListAsync(cancellationToken);

        // The Base64 conversion runs on the materialized list after the database query, turning
        // the row version bytes into text for the DTO.
        var dtos = bodies.Select(rbc => new RequestBodyComponentDto(
            rbc.PublicId,
            rbc.Name,
            rbc.Required,
            rbc.Description,
            rbc.ContentType,
            rbc.CreatedAt,
            rbc.ModifiedAt,
            rbc.IsDeprecated,
            Convert.ToBase64String(rbc.RowVersion)
        )).ToList();

        // The total is the count of this unpaged list, so it always equals the number of items.
        return new RequestBodyComponentListDto(dtos, dtos.Count);
    }
}
