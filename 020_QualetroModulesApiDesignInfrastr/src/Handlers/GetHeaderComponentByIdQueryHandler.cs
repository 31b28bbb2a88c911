/*
 * Loads one header component's details for an API specification within a project, resolving ids in
 * three steps. First the project public id becomes an internal id, then the specification is
 * looked up by public id inside that project, then the header is looked up inside that
 * specification, skipping deleted ones. Reads use AsNoTracking and select only the columns needed
 * before mapping to the DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderComponentByIdQueryHandler : IQueryHandler<GetHeaderComponentByIdQuery, HeaderComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetHeaderComponentByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderComponentDetailDto> Handle(GetHeaderComponentByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Casting to long? makes FirstOrDefaultAsync return null when no specification matches,
        // instead of 0, so the check below can tell "not found" apart from a real id.
        var specId = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (specId == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Matching on the specification's internal id means a header public id from another
        // specification or project finds nothing. SchemaPublicId and SchemaName come back null
        // when the header has no linked schema.
        var entity = await _dbContext.HeaderComponents.AsNoTracking()
            .Where(h => h.PublicId == request.HeaderComponentPublicId
                && h.ApiSpecificationId == specId.Value
                && !h.IsDeleted)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType,
                h.SchemaFormat,
                h.SchemaId,
                SchemaPublicId = h.Schema != null ? (Guid?)h.Schema.PublicId : null,
                SchemaName = h.Schema != null ? h.Schema.Name : null,
                h.Example,
                h.DefaultValue,
                h.IsDeprecated,
                h.CreatedAt,
                h.ModifiedAt,
                h.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (entity == null)
        {
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");
        }

        // The SchemaType enum name is lowercased, so a member named Integer becomes "integer". The
        // RowVersion bytes are returned as a Base64 string.
        return new HeaderComponentDetailDto(
            entity.PublicId,
            entity.Name,
            entity.Required,
            entity.Description,
            entity.SchemaType.ToString().ToLowerInvariant(),
            entity.SchemaFormat,
            entity.SchemaPublicId,
            entity.SchemaName,
            entity.Example,
            entity.DefaultValue,
            entity.IsDeprecated,
            entity.CreatedAt,
            entity.ModifiedAt,
            Convert.ToBase64String(entity.RowVersion));
    }
}
