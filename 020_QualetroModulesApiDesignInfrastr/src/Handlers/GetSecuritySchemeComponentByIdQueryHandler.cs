/*
 * Reads one security scheme component and returns it as a detail DTO, scoped by project and
 * specification. It resolves the project's internal id from its public id, then finds the
 * specification within that project, then the non-deleted component within that specification. A
 * missing specification or component throws NotFoundException with its own error code. Enum values
 * become camelCase strings through static helpers on CreateSecuritySchemeComponentCommandHandler.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSecuritySchemeComponentByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext) : IQueryHandler<GetSecuritySchemeComponentByIdQuery, SecuritySchemeComponentDetailDto>
{
    public async Task<SecuritySchemeComponentDetailDto> Handle(GetSecuritySchemeComponentByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        // Only the internal Id is projected, because nothing else from the specification is
        // needed. Filtering on ProjectId means a specification public id from another project does
        // not match.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        
        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        
        // Soft-deleted rows are excluded, so a deleted component is reported as not found, the
        // same as one that never existed.
        var securityScheme = await dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(sc => sc.PublicId == request.SecuritySchemeComponentPublicId && sc.ApiSpecificationId == spec.Id && !sc.IsDeleted)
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
            .FirstOrDefaultAsync(cancellationToken);
        
        if (securityScheme is null)
            throw new NotFoundException("Security scheme component not found.", "SECURITY_SCHEME_COMPONENT_NOT_FOUND");
        
        // A null ApiKeyLocation stays null instead of going through the mapper, which takes a
        // non-null value. RowVersion bytes are sent as Base64 text.
        return new SecuritySchemeComponentDetailDto(
            securityScheme.PublicId,
            securityScheme.Name,
            CreateSecuritySchemeComponentCommandHandler.MapSecuritySchemeTypeToCamelCase(securityScheme.Type),
            securityScheme.Scheme,
            securityScheme.Description,
            securityScheme.BearerFormat,
            securityScheme.ApiKeyName,
            securityScheme.ApiKeyLocation.HasValue 
                ? CreateSecuritySchemeComponentCommandHandler.MapParameterLocationToCamelCase(securityScheme.ApiKeyLocation.Value) 
                : null,
            securityScheme.OpenIdConnectUrl,
            securityScheme.FlowsJson,
            securityScheme.CreatedAt,
            securityScheme.ModifiedAt,
            Convert.ToBase64String(securityScheme.RowVersion)
        );
    }
}
