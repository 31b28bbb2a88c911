/*
 * Lists the security scheme components of one API specification, optionally narrowed to a single
 * version. It first resolves the project from its public id and organization, then finds the spec
 * inside that project and, if one is requested, the version inside that spec. Each missing lookup
 * raises NotFoundException with its own code. Components that are not deleted are read untracked,
 * ordered by name, projected to plain fields and then mapped in memory to DTOs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSecuritySchemeComponentsQueryHandler : IQueryHandler<GetSecuritySchemeComponentsQuery, SecuritySchemeComponentListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSecuritySchemeComponentsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SecuritySchemeComponentListDto> Handle(GetSecuritySchemeComponentsQuery request, CancellationToken cancellationToken)
    {
        // The resolved internal project id scopes the spec lookup, so a spec that belongs to
        // another project reads as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Null means no version filter, so components from every version of the spec are returned.
        long? versionId = null;
        if (request.VersionPublicId.HasValue)
        {
            var version = await _dbContext.SpecVersions.AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (version == null)
                throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        // Soft-deleted rows are excluded here, before any version filter is added.
        var query = _dbContext.SecuritySchemeComponents.AsNoTracking()
            .Where(sc => sc.ApiSpecificationId == spec.Id && !sc.IsDeleted);

        if (versionId.HasValue)
            query = query.Where(sc => sc.SpecVersionId == versionId.Value);

        var components = await query
            .OrderBy(sc => sc.Name)
            .Select(sc => new
            {
                sc.PublicId,
                sc.Name,
                sc.Type,
                sc.Scheme,
                sc.Description,
                sc.BearerFormat,
                sc.ApiKeyName,
                sc.ApiKeyLocation,
                sc.OpenIdConnectUrl,
                sc.FlowsJson,
                sc.CreatedAt,
                sc.ModifiedAt,
                sc.RowVersion
            })
            .ToListAsync(cancellationToken);

        // Mapping runs after the rows are loaded and uses the command handler's static mappers for
        // the type and key-location strings. The location stays null when it is unset, and
        // RowVersion is sent as Base64 text.
        var items = components.Select(sc => new SecuritySchemeComponentDto(
            sc.PublicId, sc.Name, CreateSecuritySchemeComponentCommandHandler.MapSecuritySchemeTypeToCamelCase(sc.Type), sc.Scheme, sc.Description,
            sc.BearerFormat, sc.ApiKeyName,
            sc.ApiKeyLocation.HasValue ? CreateSecuritySchemeComponentCommandHandler.MapParameterLocationToCamelCase(sc.ApiKeyLocation.Value) : null,
            sc.OpenIdConnectUrl, sc.FlowsJson, sc.CreatedAt, sc.ModifiedAt, Convert.ToBase64String(sc.RowVersion))).ToList();

        // There is no paging, so the count always equals the number of items.
        return new SecuritySchemeComponentListDto(items, items.Count);
    }
}
