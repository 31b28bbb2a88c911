/*
 * Looks up one response component for the detail view, scoped to a project and an API
 * specification. The project's public id is resolved to its internal id through the projects
 * context, and that id plus the spec public id must match before the component is searched for.
 * Both queries run without change tracking and project only the needed columns. The result is
 * copied into a detail DTO with its ordered response headers.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetResponseComponentByIdQueryHandler : IQueryHandler<GetResponseComponentByIdQuery, ResponseComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetResponseComponentByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ResponseComponentDetailDto> Handle(GetResponseComponentByIdQuery request, CancellationToken cancellationToken)
    {
        // Resolving the project first means a spec public id from another project matches nothing
        // below.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the internal Id is selected, since it is all the component query needs.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing spec, or one belonging to a different project, both end here with the same
        // error code.
        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // The component must belong to the resolved spec and must not be soft-deleted; schema
        // public id and name come back null when no schema is linked.
        var rc = await _dbContext.ResponseComponents
            .AsNoTracking()
            .Where(c => c.PublicId == request.ResponseComponentPublicId && c.ApiSpecificationId == spec.Id && !c.IsDeleted)
            .Select(c => new
            {
                c.PublicId,
                c.Name,
                c.Description,
                c.ContentType,
                c.SchemaJson,
                c.SchemaId,
                SchemaPublicId = c.Schema != null ? c.Schema.PublicId : (Guid?)null,
                SchemaName = c.Schema != null ? c.Schema.Name : null,
                c.Headers,
                c.Example,
                c.CreatedAt,
                c.ModifiedAt,
                c.IsDeprecated,
                c.RowVersion,
                ResponseHeaders = c.ResponseHeaders
                    .OrderBy(rh => rh.SortOrder)
                    .Select(rh => new ResponseHeaderDto(
                        rh.PublicId,
                        rh.Name,
                        rh.Required,
                        rh.SchemaType.ToString().ToLowerInvariant(),
                        rh.SchemaFormat,
                        rh.Description,
                        rh.Example,
                        rh.HeaderComponent != null ? rh.HeaderComponent.PublicId : null,
                        rh.HeaderComponent != null ? rh.HeaderComponent.Name : null,
                        rh.SortOrder))
                    .ToList()
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (rc == null)
        {
            throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");
        }

        // The row version bytes are sent as a Base64 string so the DTO carries them as text.
        return new ResponseComponentDetailDto(
            rc.PublicId,
            rc.Name,
            rc.Description,
            rc.ContentType,
            rc.SchemaJson,
            rc.SchemaPublicId,
            rc.SchemaName,
            rc.Headers,
            rc.Example,
            rc.CreatedAt,
            rc.ModifiedAt,
            rc.IsDeprecated,
            Convert.ToBase64String(rc.RowVersion),
            rc.ResponseHeaders);
    }
}
