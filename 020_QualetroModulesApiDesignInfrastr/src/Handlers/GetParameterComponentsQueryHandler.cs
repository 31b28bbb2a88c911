using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetParameterComponentsQueryHandler : IQueryHandler<GetParameterComponentsQuery, ParameterComponentListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetParameterComponentsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ParameterComponentListDto> Handle(GetParameterComponentsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The spec is matched on its public id and the resolved project, so a spec from another
        // project or organization is reported as not found.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        long? versionId = null;
        if (request.VersionPublicId.HasValue)
        {
            // The version must belong to this spec.
            var version = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        var query = _dbContext.ParameterComponents
            .AsNoTracking()
            .Where(p => p.ApiSpecificationId == spec.Id && !p.IsDeleted);

        // Without a version id, components from every version of the spec are returned together.
        if (versionId.HasValue)
            query = query.Where(p => p.SpecVersionId == versionId.Value);

        var items = await query
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                p.PublicId,
                p.Name,
                p.In,
                p.Required,
                p.Description,
                p.SchemaType,
                p.CreatedAt,
                p.ModifiedAt,
                p.IsDeprecated,
                p.RowVersion
            })
            .ToListAsync(cancellationToken);

        // Enum names are lower-cased as in the detail handler; RowVersion becomes Base64 for
        // optimistic concurrency on later updates or deletes.
        var dtos = items.Select(p => new ParameterComponentDto(
            p.PublicId,
            p.Name,
            p.In.ToString().ToLowerInvariant(),
            p.Required,
            p.Description ?? string.Empty,
            p.SchemaType.ToString().ToLowerInvariant(),
            p.CreatedAt,
            p.ModifiedAt,
            p.IsDeprecated,
            Convert.ToBase64String(p.RowVersion)
        )).ToList();

        return new ParameterComponentListDto(dtos, dtos.Count);
    }
}
