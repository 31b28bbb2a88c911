/*
 * Lists a project's shared schemas. It resolves the project id from the public id and organization
 * through the projects context, finds a non-deleted component library for it, then loads that
 * library's non-deleted schemas sorted by name and maps them to DTOs. A project without a library
 * gets an empty list and zero count.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemas;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSharedSchemasQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetSharedSchemasQuery, SharedSchemaListDto>
{
    public async Task<SharedSchemaListDto> Handle(
        GetSharedSchemasQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the library Id is projected; with no ordering, any matching library may be picked
        // if several exist.
        var library = await dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
            return new SharedSchemaListDto([], 0);

        // JsonSchema is fetched only to detect the schema kind; the DTO does not carry it.
        var schemas = await dbContext.SharedSchemas
            .AsNoTracking()
            .Where(s => s.ComponentLibraryId == library.Id && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.Version,
                s.JsonSchema,
                s.CreatedAt,
                s.ModifiedAt,
                s.RowVersion
            })
            .ToListAsync(cancellationToken);

        // Mapping runs in memory after materialisation, where the RowVersion bytes become a Base64
        // string.
        var dtos = schemas.Select(s => new SharedSchemaDto(
            s.PublicId,
            s.Name,
            s.Description,
            s.Version,
            s.CreatedAt,
            s.ModifiedAt,
            Convert.ToBase64String(s.RowVersion),
            SchemaKindDetector.DetectSchemaKind(s.JsonSchema)
        )).ToList();

        // Total is simply the list length, with no paging.
        return new SharedSchemaListDto(dtos, dtos.Count);
    }
}
