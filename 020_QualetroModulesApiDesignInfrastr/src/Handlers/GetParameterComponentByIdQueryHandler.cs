/*
 * Loads one parameter component's details within a project's API specification and returns them as
 * a DTO. The project's public id is first turned into its internal id, which scopes the
 * specification lookup; the specification's internal id then scopes the component lookup. Both
 * queries are read-only and untracked. A missing specification or component throws
 * NotFoundException, each with its own error code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetParameterComponentByIdQueryHandler : IQueryHandler<GetParameterComponentByIdQuery, ParameterComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetParameterComponentByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ParameterComponentDetailDto> Handle(GetParameterComponentByIdQuery request, CancellationToken cancellationToken)
    {
        // Scoping by the internal project id means a specification that belongs to another project
        // is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var paramComp = await _dbContext.ParameterComponents
            .AsNoTracking()
            .Where(p => p.PublicId == request.ParameterComponentPublicId && p.ApiSpecificationId == spec.Id && !p.IsDeleted)
            .Select(p => new
            {
                p.PublicId,
                p.Name,
                p.In,
                p.Required,
                p.Description,
                p.SchemaType,
                p.SchemaFormat,
                p.SchemaId,
                SchemaPublicId = p.Schema != null ? (Guid?)p.Schema.PublicId : null,
                SchemaName = p.Schema != null ? p.Schema.Name : null,
                p.Example,
                p.DefaultValue,
                p.IsDeprecated,
                p.CreatedAt,
                p.ModifiedAt,
                p.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (paramComp == null)
            throw new NotFoundException("Parameter component not found.", "PARAMETER_COMPONENT_NOT_FOUND");

        return new ParameterComponentDetailDto(
            paramComp.PublicId,
            paramComp.Name,
            paramComp.In.ToString().ToLowerInvariant(),
            paramComp.Required,
            paramComp.Description,
            paramComp.SchemaType.ToString().ToLowerInvariant(),
            paramComp.SchemaFormat,
            paramComp.SchemaPublicId,
            paramComp.SchemaName,
            paramComp.Example,
            paramComp.DefaultValue,
            paramComp.IsDeprecated,
            paramComp.CreatedAt,
            paramComp.ModifiedAt,
            Convert.ToBase64String(paramComp.RowVersion)
        );
    }
}
