/*
 * Answers a read-only query for one shared schema by turning the project's public id and
 * organization into an internal project id, finding that project's non-deleted component library,
 * then loading the schema only if it belongs to that library. It adds a count of usage rows and
 * returns the detail DTO, throwing a not-found exception when the library or schema is missing.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemaById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSharedSchemaByIdQueryHandler : IQueryHandler<GetSharedSchemaByIdQuery, SharedSchemaDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Project lookups go through a separate context from the schema data.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSharedSchemaByIdQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SharedSchemaDetailDto> Handle(GetSharedSchemaByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Verify library ownership
        var library = await _dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Matching on library.Id as well as the public id means a schema from another project's
        // library yields not found rather than its data.
        var schema = await _dbContext.SharedSchemas
            .AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SharedSchemaPublicId &&
                s.ComponentLibraryId == library.Id &&
                !s.IsDeleted, cancellationToken);

        if (schema is null)
            throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        // Counts every usage row that points at the schema's internal id, with no deleted filter
        // applied.
        var usageCount = await _dbContext.SharedComponentUsages
            .CountAsync(u => u.SharedSchemaId == schema.Id, cancellationToken);

        // The RowVersion bytes are sent as Base64 text.
        return new SharedSchemaDetailDto(
            schema.PublicId,
            schema.Name,
            schema.Description,
            schema.JsonSchema,
            schema.Version,
            usageCount,
            schema.CreatedAt,
            schema.ModifiedAt,
            Convert.ToBase64String(schema.RowVersion));
    }
}
