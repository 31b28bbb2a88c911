/*
 * Loads detail records for a set of endpoints by public id. It first resolves the project, then
 * the specification, so each lookup narrows the next. Endpoints are read with their parameters,
 * responses and security schemes eagerly loaded, and one extra query maps their internal version
 * ids to public ids. Each endpoint is then projected in memory into a detail DTO with its child
 * collections sorted. Any lookup that finds nothing ends early with an empty list rather than an
 * error.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointsByIds;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Bulk counterpart to <c>GetEndpointByIdQueryHandler</c>. Scopes the requested endpoints to the
/// project's API specification and maps parameters, responses and security schemes for all of
/// them in one pass, which is what makes the bulk export usable on big projects.
/// </summary>
public class GetEndpointsByIdsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetEndpointsByIdsQuery, List<EndpointDetailDto>>
{
    /// <summary>
    /// Requested ids with no match are omitted, so the result can be shorter than
    /// EndpointPublicIds. The endpoint query applies no ordering, so the result need not follow the
    /// order of the requested ids.
    /// </summary>
    public async Task<List<EndpointDetailDto>> Handle(
        GetEndpointsByIdsQuery request,
        CancellationToken cancellationToken)
    {
        // Selecting the int key makes FirstOrDefaultAsync return 0 when no project has this public
        // id.
        var projectId = await projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => p.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (projectId == 0) return [];

        // Projecting to an anonymous object gives null on no match, which the next check relies
        // on.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.ProjectId == projectId && s.PublicId == request.SpecPublicId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null) return [];

        // Only endpoints of the requested specification in this project match, so ids
        // from another project are silently dropped instead of leaking data.
        var endpoints = await dbContext.Endpoints
            .Include(e => e.Parameters)
            .Include(e => e.Responses)
                .ThenInclude(r => r.ResponseComponent)
            .Include(e => e.SecuritySchemes)
                .ThenInclude(ss => ss.SecuritySchemeComponent)
            .Where(e => e.ApiSpecificationId == spec.Id
                && request.EndpointPublicIds.Contains(e.PublicId))
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Returning here skips the version query when nothing matched.
        if (endpoints.Count == 0) return [];

        // Duplicate version ids can appear here; the Contains filter below treats them the same as
        // a single entry.
        var versionIds = endpoints
            .Where(e => e.SpecVersionId.HasValue)
            .Select(e => e.SpecVersionId!.Value)
            .ToList();

        // A single round trip builds an internal-id to public-id map for all versions, instead of
        // one query per endpoint.
        var versionPublicIds = await dbContext.SpecVersions
            .Where(v => versionIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.PublicId, cancellationToken);

        var result = new List<EndpointDetailDto>(endpoints.Count);
        foreach (var e in endpoints)
        {
            // The value is null both when the endpoint has no version and when its version row was
            // not found.
            Guid? versionPublicId = e.SpecVersionId.HasValue
                && versionPublicIds.TryGetValue(e.SpecVersionId.Value, out var foundVersionPublicId)
                    ? foundVersionPublicId
                    : null;

            // Ties on SortOrder fall back to location and then name. For example, two parameters
            // with SortOrder 0 are ordered by In first and then by Name.
            var parameters = e.Parameters
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.In)
                .ThenBy(p => p.Name)
                .Select(p => new ParameterDto(
                    p.PublicId,
                    p.Name,
                    p.In,
                    p.Description,
                    p.Required,
                    p.SchemaType,
                    p.SchemaFormat,
                    p.Example,
                    p.DefaultValue,
                    p.IsDeprecated,
                    p.SortOrder,
                    null,
                    null,
                    Convert.ToBase64String(p.RowVersion),
                    p.SchemaJson))
                .ToList();

            // ResolveResponseContent runs once per response. The tuple carries its result, and its
            // four items fill four different DTO arguments.
            var responses = e.Responses
                .OrderBy(r => r.StatusCode)
                .Select(r => (Response: r, Content: EndpointDtoMapper.ResolveResponseContent(r)))
                .Select(x => new ResponseDto(
                    x.Response.PublicId,
                    x.Response.StatusCode,
                    x.Response.Description,
                    x.Response.ContentType,
                    x.Content.Item1,
                    x.Content.Item4,
                    x.Response.Headers,
                    x.Content.Item2,
                    x.Content.Item3,
                    Convert.ToBase64String(x.Response.RowVersion),
                    x.Response.ResponseComponent?.PublicId,
                    x.Response.ResponseComponent?.Name,
                    null,
                    null,
                    null))
                .ToList();

            // The component's enum type is written as its lowercased name. Scopes is stored as a
            // JSON string array, and null or empty storage becomes a null array rather than an
            // empty one.
            var securitySchemes = e.SecuritySchemes
                .OrderBy(ss => ss.SortOrder)
                .Select(ss => new EndpointSecuritySchemeDto(
                    ss.PublicId,
                    ss.SecuritySchemeComponent.PublicId,
                    ss.SecuritySchemeComponent.Name,
                    ss.SecuritySchemeComponent.Type.ToString().ToLowerInvariant(),
                    string.IsNullOrEmpty(ss.Scopes) ? null : JsonSerializer.Deserialize<string[]>(ss.Scopes),
                    ss.SortOrder,
                    Convert.ToBase64String(ss.RowVersion)))
                .ToList();

            // Summary and the parsed tags are passed with null-forgiving operators, so nulls flow
            // into the DTO unchanged. The row version is Base64-encoded, as it is for each child
            // record.
            result.Add(new EndpointDetailDto(
                e.PublicId,
                e.Path,
                e.Method,
                e.Summary!,
                e.Description,
                e.OperationId,
                EndpointDtoMapper.ParseTags(e.Tags)!,
                e.IsDeprecated,
                e.SortOrder,
                parameters,
                null,
                responses,
                securitySchemes,
                e.InternalNotes,
                e.CreatedAt,
                e.ModifiedAt,
                Convert.ToBase64String(e.RowVersion),
                versionPublicId));
        }

        return result;
    }
}
