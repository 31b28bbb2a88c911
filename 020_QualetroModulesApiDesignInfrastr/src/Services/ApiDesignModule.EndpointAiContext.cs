/*
 * Builds an AI-oriented snapshot of one endpoint and counts specifications per project, reading
 * the database without change tracking. The endpoint query loads its live children, then two
 * lookups add the owning specification's name and base path and the linked security scheme names.
 * The loaded entities are flattened into DTOs with lowercase enum text and ordered lists.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Implementation of IApiDesignModule.
/// </summary>
public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<EndpointAiContextDto?> GetEndpointAiContextAsync(long endpointId, CancellationToken cancellationToken = default)
    {
        // Filtered includes drop soft-deleted parameters, responses and security links. A missing
        // or soft-deleted endpoint yields null.
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.Schema)
            .Include(e => e.SecuritySchemes.Where(ss => !ss.IsDeleted))
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken);

        if (endpoint == null)
            return null;

        // A soft-deleted or absent specification gives null here, so the DTO falls back to the
        // name "Unknown" and a null base path.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == endpoint.ApiSpecificationId && !s.IsDeleted)
            .Select(s => new { s.Name, s.BasePath })
            .FirstOrDefaultAsync(cancellationToken);

        // Resolve security scheme names from component IDs
        var securitySchemeComponentIds = endpoint.SecuritySchemes
            .Select(ss => ss.SecuritySchemeComponentId)
            .Distinct()
            .ToList();

        // With no linked schemes the query is skipped and an empty list is used. Soft-deleted
        // components are left out, so fewer names than ids can come back.
        var securitySchemeNames = securitySchemeComponentIds.Count > 0
            ? await _dbContext.SecuritySchemeComponents
                .AsNoTracking()
                .Where(ssc => securitySchemeComponentIds.Contains(ssc.Id) && !ssc.IsDeleted)
                .Select(ssc => ssc.Name)
                .ToListAsync(cancellationToken)
            : new List<string>();

        // Parse tags from JSON
        IReadOnlyList<string>? tags = null;
        // Tags are held as a JSON string array; for example ["users","admin"] becomes a two-item
        // list. Text that fails to parse leaves tags null, the same as having no tags.
        if (endpoint.Tags != null)
        {
            try
            {
                tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(endpoint.Tags);
            }
            catch
            {
                // Ignore invalid JSON
            }
        }

        // Enum values are lowercased, so a method of Get is sent as "get". Parameters follow
        // SortOrder and responses follow StatusCode.
        return new EndpointAiContextDto(
            endpoint.Id,
            endpoint.PublicId,
            endpoint.Path,
            endpoint.Method.ToString().ToLowerInvariant(),
            endpoint.Summary,
            endpoint.Description,
            endpoint.OperationId,
            tags,
            Parameters: endpoint.Parameters
                .OrderBy(p => p.SortOrder)
                .Select(p => new EndpointParameterContextDto(
                    p.Name,
                    p.In.ToString().ToLowerInvariant(),
                    p.SchemaType.ToString().ToLowerInvariant(),
                    p.Required,
                    p.Description
                ))
                .ToList(),
            RequestBody: endpoint.RequestBody != null
                ? new EndpointRequestBodyContextDto(
                    endpoint.RequestBody.ContentType,
                    endpoint.RequestBody.Required,
                    endpoint.RequestBody.Description,
                    endpoint.RequestBody.Schema?.Name
                )
                : null,
            Responses: endpoint.Responses
                .OrderBy(r => r.StatusCode)
                .Select(r => new EndpointResponseContextDto(
                    r.StatusCode,
                    r.Description,
                    r.Schema?.Name
                ))
                .ToList(),
            SecuritySchemes: securitySchemeNames,
            SpecName: spec?.Name ?? "Unknown",
            SpecBasePath: spec?.BasePath
        );
    }

    public async Task<IReadOnlyDictionary<long, int>> GetSpecificationCountsAsync(IEnumerable<long> projectIds, CancellationToken cancellationToken = default)
    {
        // The grouping runs in the query, so only one row per project returns. A project with no
        // live specifications gets no entry rather than zero; ids {1, 2} where only project 1 has
        // three specifications give {1: 3}.
        var counts = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .GroupBy(s => s.ProjectId)
            .Select(g => new { ProjectId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Grouping makes each ProjectId unique, so building the dictionary meets no duplicate
        // keys.
        return counts.ToDictionary(
            x => x.ProjectId,
            x => x.Count
        );
    }
}
