/*
 * Fetches one request body component of an API specification and returns it as a detail DTO. It
 * finds the component through its spec, and the spec through its project. The project's internal
 * id comes from the projects context. That id scopes the spec lookup, and the spec's id scopes the
 * component lookup. Each failed lookup raises a NotFoundException with its own error code. Both
 * reads are no-tracking projections.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles GetRequestBodyComponentByIdQuery.
/// Resolves project and spec context, then retrieves a request body component.
/// </summary>
public class GetRequestBodyComponentByIdQueryHandler : IQueryHandler<GetRequestBodyComponentByIdQuery, RequestBodyComponentDetailDto>
{
    /// <summary>
    /// Specs and components are read from this module's context, while project ids come from a
    /// separate projects context.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetRequestBodyComponentByIdQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<RequestBodyComponentDetailDto> Handle(
        GetRequestBodyComponentByIdQuery request,
        CancellationToken cancellationToken)
    {
        // The resolved internal id limits the spec query below, so a spec public id that belongs
        // to another project is treated as not found.
        long projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the spec's internal Id is projected, because the component query filters on it as
        // the foreign key.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Soft-deleted components are excluded but deprecated ones are still returned. The schema
        // public id and name come back null when no schema is linked.
        var requestBodyComponent = await _dbContext.RequestBodyComponents
            .AsNoTracking()
            .Where(rbc => rbc.PublicId == request.RequestBodyComponentPublicId
                && rbc.ApiSpecificationId == spec.Id
                && !rbc.IsDeleted)
            .Select(rbc => new
            {
                rbc.PublicId,
                rbc.Name,
                rbc.Required,
                rbc.Description,
                rbc.ContentType,
                rbc.SchemaJson,
                rbc.SchemaId,
                SchemaPublicId = rbc.Schema != null ? (Guid?)rbc.Schema.PublicId : (Guid?)null,
                SchemaName = rbc.Schema != null ? rbc.Schema.Name : null,
                rbc.Example,
                rbc.CreatedAt,
                rbc.ModifiedAt,
                rbc.IsDeprecated,
                rbc.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (requestBodyComponent == null)
            throw new NotFoundException("Request body component not found.", "REQUEST_BODY_COMPONENT_NOT_FOUND");

        // RowVersion bytes are Base64-encoded so the token travels as a string; an 8-byte value
        // becomes 12 characters.
        return new RequestBodyComponentDetailDto(
            requestBodyComponent.PublicId,
            requestBodyComponent.Name,
            requestBodyComponent.Required,
            requestBodyComponent.Description,
            requestBodyComponent.ContentType,
            requestBodyComponent.SchemaJson,
            requestBodyComponent.SchemaPublicId,
            requestBodyComponent.SchemaName,
            requestBodyComponent.Example,
            requestBodyComponent.CreatedAt,
            requestBodyComponent.ModifiedAt,
            requestBodyComponent.IsDeprecated,
            Convert.ToBase64String(requestBodyComponent.RowVersion));
    }
}
