/*
 * Returns a schema's details by looking up the project first, then the API specification within
 * that project, then the schema within that specification. A schema is found only if it sits under
 * a specification of the requested project. All reads are no-tracking, and a missing specification
 * or schema throws a NotFoundException with its own error code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSchemaByIdQueryHandler : IQueryHandler<GetSchemaByIdQuery, SchemaDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSchemaByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SchemaDetailDto> Handle(GetSchemaByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The specification must match both its public id and the resolved project id, so a
        // specification from another project counts as not found.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        var schema = await _dbContext.Schemas
            .AsNoTracking()
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SchemaPublicId && s.ApiSpecificationId == spec.Id,
                cancellationToken);

        if (schema is null)
        {
            throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
        }

        return new SchemaDetailDto(
            schema.PublicId,
            schema.Name,
            schema.Description,
            schema.JsonSchema,
            schema.CreatedAt,
            schema.ModifiedAt,
            Convert.ToBase64String(schema.RowVersion));
    }
}
