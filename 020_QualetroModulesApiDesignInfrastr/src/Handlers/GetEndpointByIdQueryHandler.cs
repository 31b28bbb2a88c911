/*
 * Loads one endpoint's full design and maps it into an EndpointDetailDto, with its parameters,
 * request body, responses, response headers and security schemes. Handle resolves the project's
 * internal id from its public id, checks that the specification belongs to that project, and loads
 * the endpoint only within that specification. It then looks up the pinned spec version's public
 * id and maps each child collection in a fixed order. A specification or endpoint that does not
 * match throws NotFoundException.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetEndpointByIdQueryHandler : IQueryHandler<GetEndpointByIdQuery, EndpointDetailDto>
{
    /// <summary>
    /// Holds endpoint, specification and spec-version data; the project id lookup uses the separate
    /// projects context.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetEndpointByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    /// <summary>
    /// Runs three queries in order (project, spec, endpoint), plus a spec-version lookup when the
    /// endpoint is pinned, because each one filters by the id the previous step returned.
    /// </summary>
    public async Task<EndpointDetailDto> Handle(GetEndpointByIdQuery request, CancellationToken cancellationToken)
    {
        // Storage guard — read-side leak prevention.
        // Endpoints scoped by project FK so any wrong cross-project lookup
        // returns 404 instead of leaking another project's endpoint.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Verify spec exists in this project
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A specification that exists in another project fails the ProjectId filter, so it throws
        // the same NotFoundException as one that does not exist.
        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Only the query filter named "Branch" is turned off; other filters stay active.
        // Soft-deleted parameters, responses and security schemes are left out by the filtered
        // includes. AsSplitQuery runs each collection include as its own SQL query, so parameters,
        // responses and headers are not multiplied into one wide joined result. The Responses
        // include repeats the same IsDeleted filter each time, because EF Core requires one filter
        // per navigation. Matching on ApiSpecificationId keeps the endpoint inside the checked
        // spec.
        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .AsNoTracking()
            .AsSplitQuery()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.RequestBodyComponent)
                    .ThenInclude(c => c!.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseComponent)
                    .ThenInclude(c => c!.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseHeaders)
                    .ThenInclude(rh => rh.HeaderComponent)
            .Include(e => e.SecuritySchemes.Where(ss => !ss.IsDeleted))
                .ThenInclude(ss => ss.SecuritySchemeComponent)
            .FirstOrDefaultAsync(e => e.PublicId == request.EndpointPublicId
                                   && e.ApiSpecificationId == spec.Id,
                cancellationToken);

        // An endpoint that exists under a different specification also ends here, with
        // ENDPOINT_NOT_FOUND.
        if (endpoint == null)
            throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        // Resolve the per-endpoint pinned-spec version's PublicId.
        // null when the endpoint is unpinned (live latest).
        Guid? endpointSpecVersionPublicId = endpoint.SpecVersionId is long svId
            ? await _dbContext.SpecVersions.AsNoTracking()
                .Where(v => v.Id == svId)
                .Select(v => (Guid?)v.PublicId)
                .FirstOrDefaultAsync(cancellationToken)
            : null;

        // Parameters are ordered by SortOrder first. In and Name only break ties, so parameters
        // with equal SortOrder still come out in a stable order.
        var parameters = endpoint.Parameters
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.In)
            .ThenBy(p => p.Name)
            .Select(p => new ParameterDto(
                p.PublicId, p.Name, p.In, p.Description,
                p.Required, p.SchemaType, p.SchemaFormat, p.Example, p.DefaultValue,
                p.IsDeprecated, p.SortOrder, p.Schema?.PublicId, p.Schema?.Name,
                Convert.ToBase64String(p.RowVersion),
                p.SchemaJson))
            .ToList();

        (string? ContentType, Guid? RefPublicId, string? RefName, string? InlineSchemaJson) requestBodyContent =
            endpoint.RequestBody != null && !endpoint.RequestBody.IsDeleted
                ? EndpointDtoMapper.ResolveRequestBodyContent(endpoint.RequestBody)
                : (null, null, null, null);

        // A request body that is missing or soft-deleted becomes null. requestBodyContent checks
        // the same condition, so it is all nulls in exactly those cases.
        RequestBodyDto? requestBody = endpoint.RequestBody != null && !endpoint.RequestBody.IsDeleted
            ? new RequestBodyDto(endpoint.RequestBody.PublicId, endpoint.RequestBody.ContentType,
                endpoint.RequestBody.Required, endpoint.RequestBody.Description,
                requestBodyContent.ContentType, requestBodyContent.InlineSchemaJson, requestBodyContent.RefPublicId, requestBodyContent.RefName,
                Convert.ToBase64String(endpoint.RequestBody.RowVersion),
                endpoint.RequestBody.RequestBodyComponent?.PublicId, endpoint.RequestBody.RequestBodyComponent?.Name,
                endpoint.RequestBody.ExampleFixtureName, endpoint.RequestBody.ExampleFixturePipe)
            : null;

        // Responses are ordered by StatusCode. EndpointDtoMapper.ResolveResponseContent is called
        // once per response, and its tuple supplies the schema JSON, the example and the schema
        // reference. Each response's headers are ordered by SortOrder, and their schema type is
        // sent as the lowercased enum name.
        var responses = endpoint.Responses
            .OrderBy(r => r.StatusCode)
            .Select(r => (r, EndpointDtoMapper.ResolveResponseContent(r)))
            .Select(x => new ResponseDto(
                x.r.PublicId, x.r.StatusCode, x.r.Description, x.r.ContentType,
                x.Item2.schemaJson, x.Item2.example, x.r.Headers, x.Item2.schemaPublicId, x.Item2.schemaName,
                Convert.ToBase64String(x.r.RowVersion),
                x.r.ResponseComponent?.PublicId, x.r.ResponseComponent?.Name,
                x.r.ResponseHeaders
                    .OrderBy(rh => rh.SortOrder)
                    .Select(rh => new ResponseHeaderDto(
                        rh.PublicId, rh.Name, rh.Required, rh.SchemaType.ToString().ToLowerInvariant(),
                        rh.SchemaFormat, rh.Description, rh.Example,
                        rh.HeaderComponent?.PublicId, rh.HeaderComponent != null ? rh.HeaderComponent.Name : null,
                        rh.SortOrder))
                    .ToList(),
                x.r.ExampleFixtureName, x.r.ExampleFixturePipe))
            .ToList();

        // Scopes is stored as a JSON array string. A null or empty value becomes null rather than
        // an empty array; for example, ["read","write"] deserializes to a two-element string
        // array. The scheme type is sent as the lowercased enum name.
        var securitySchemes = endpoint.SecuritySchemes
            .OrderBy(ss => ss.SortOrder)
            .Select(ss => new EndpointSecuritySchemeDto(
                ss.PublicId,
                ss.SecuritySchemeComponent.PublicId,
                ss.SecuritySchemeComponent.Name,
                ss.SecuritySchemeComponent.Type.ToString().ToLowerInvariant(),
                string.IsNullOrEmpty(ss.Scopes) ? null : System.Text.Json.JsonSerializer.Deserialize<string[]>(ss.Scopes),
                ss.SortOrder,
                Convert.ToBase64String(ss.RowVersion)))
            .ToList();

        // Every RowVersion in the result is sent as Base64 text. endpointSpecVersionPublicId is
        // null when the endpoint is not pinned to a spec version.
        return new EndpointDetailDto(
            endpoint.PublicId, endpoint.Path, endpoint.Method,
            endpoint.Summary, endpoint.Description, endpoint.OperationId,
            EndpointDtoMapper.ParseTags(endpoint.Tags), endpoint.IsDeprecated, endpoint.SortOrder,
            parameters, requestBody, responses, securitySchemes,
            endpoint.InternalNotes,
            endpoint.CreatedAt, endpoint.ModifiedAt,
            Convert.ToBase64String(endpoint.RowVersion),
            endpointSpecVersionPublicId);
    }
}
