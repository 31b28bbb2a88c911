/*
 * Reads endpoint contracts from the database as untracked snapshots: request headers and body for
 * one endpoint, request and response schemas for an endpoint within a given spec version, a
 * baseline matched by path and method, and response projections for batches of endpoints.
 * Soft-deleted rows are dropped both on the endpoint itself and, through filtered includes, on its
 * child collections. Schema text is taken from the linked schema's JsonSchema when present and
 * otherwise from the inline SchemaJson. Batch projections group endpoints by specification so each
 * specification's schema lookup is built once and shared by its endpoints.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule :
    IApiDesignModule,
    IApiDesignLookup,
    IApiDesignSpecMetadata,
    IApiDesignContracts,
    IApiDesignGovernance,
    IApiDesignAiContext,
    IApiDesignAuthoring
{
    public async Task<EndpointRequestContractDto?> GetEndpointRequestContractAsync(
        long endpointId,
        CancellationToken cancellationToken = default)
    {
        // The filtered include loads only non-deleted parameters, while the RequestBody reference
        // is loaded regardless of its IsDeleted flag and is checked in memory further down.
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb.Schema)
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken);

        if (endpoint is null)
        {
            return null;
        }

        // Only header-located parameters are kept, ordered by SortOrder; the schema type is sent
        // as its enum member name in lower case.
        var headers = endpoint.Parameters
            .Where(p => p.In == ParameterLocation.Header)
            .OrderBy(p => p.SortOrder)
            .Select(p => new EndpointHeaderParameterDto(
                p.Name,
                p.Required,
                p.SchemaType.ToString().ToLowerInvariant(),
                p.Example,
                p.DefaultValue,
                p.Description))
            .ToList();

        // A soft-deleted body is treated as absent, so the DTO then reports no request body.
        var requestBody = endpoint.RequestBody is not null && !endpoint.RequestBody.IsDeleted
            ? endpoint.RequestBody
            : null;

        // Required falls back to false when there is no body, and the schema prefers the linked
        // schema's text over the inline one.
        return new EndpointRequestContractDto(
            headers,
            requestBody is not null,
            requestBody?.Schema?.JsonSchema ?? requestBody?.SchemaJson,
            requestBody?.Example,
            requestBody?.ContentType,
            requestBody?.Required ?? false);
    }

    /// <summary>
    /// The endpoint must also belong to the given spec version, so a valid id paired with another
    /// version's id yields null.
    /// </summary>
    public async Task<EndpointContractDto?> GetEndpointContractForVersionAsync(
        long endpointId,
        long specVersionId,
        CancellationToken cancellationToken = default)
    {
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb.Schema)
            .FirstOrDefaultAsync(
                e => e.Id == endpointId && e.SpecVersionId == specVersionId && !e.IsDeleted,
                cancellationToken);

        if (endpoint is null)
        {
            return null;
        }

        string? requestSchema = null;
        if (endpoint.RequestBody is not null)
        {
            // The linked schema's text wins; the inline SchemaJson is used only when no schema
            // entity is attached.
            requestSchema = endpoint.RequestBody.Schema?.JsonSchema ?? endpoint.RequestBody.SchemaJson;
        }

        // Responses keep the order they were loaded in; the schema public id is null for responses
        // with only inline schema text.
        var responses = endpoint.Responses.Select(r => new EndpointResponseSchemaDto(
            r.StatusCode,
            r.Schema?.JsonSchema ?? r.SchemaJson,
            r.Schema?.PublicId))
            .ToList();

        return new EndpointContractDto(
            endpoint.Id,
            endpoint.PublicId,
            endpoint.Path,
            endpoint.Method.ToString().ToLowerInvariant(),
            requestSchema,
            responses,
            endpoint.SpecVersionId,
            null);
    }

    /// <summary>
    /// Looks up the endpoint by specification, version, path and method rather than by id.
    /// </summary>
    private async Task<LinkedEndpointBaselineDto?> BuildBaselineAsync(
        long apiSpecificationId,
        string path,
        HttpMethodType method,
        long specVersionId,
        string versionNumber,
        bool isFrozen,
        bool fromEnvironmentPin,
        DateTime? baselineAsOf,
        CancellationToken cancellationToken)
    {
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb.Schema)
            .FirstOrDefaultAsync(
                e => e.ApiSpecificationId == apiSpecificationId
                    && e.SpecVersionId == specVersionId
                    && e.Path == path
                    && e.Method == method
                    && !e.IsDeleted,
                cancellationToken);

        // When nothing matches, a baseline is still returned with a null contract, carrying the
        // version details through unchanged.
        if (endpoint is null)
        {
            return new LinkedEndpointBaselineDto(
                true,
                null,
                versionNumber,
                isFrozen,
                fromEnvironmentPin,
                baselineAsOf);
        }

        var contract = await BuildEndpointContractDtoAsync(endpoint, cancellationToken);
        return new LinkedEndpointBaselineDto(
            true,
            contract,
            versionNumber,
            isFrozen,
            fromEnvironmentPin,
            baselineAsOf);
    }

    /// <summary>
    /// Returns an empty dictionary without querying when no ids are given. Duplicate ids are
    /// collapsed, and ids that are missing, soft-deleted or whose endpoint has no SpecVersionId get
    /// no entry; for ids [5, 5, 9] where endpoint 9 lacks a spec version, the result holds only key
    /// 5.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, DraftResponseProjectionDto>> GetResponseProjectionsForEndpointsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default)
    {
        if (endpointIds.Count == 0)
        {
            return new Dictionary<long, DraftResponseProjectionDto>();
        }

        var ids = endpointIds.Distinct().ToList();
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Where(e => ids.Contains(e.Id) && !e.IsDeleted)
            .ToListAsync(cancellationToken);

        var projections = new Dictionary<long, DraftResponseProjectionDto>();
        // Grouping by specification means three endpoints spread over two specifications trigger
        // two schema lookup builds instead of three.
        foreach (var specGroup in endpoints.Where(e => e.SpecVersionId.HasValue).GroupBy(e => e.ApiSpecificationId))
        {
            var schemaLookup = await BuildSchemaLookupAsync(specGroup.Key, cancellationToken);
            foreach (var endpoint in specGroup)
            {
                // The Where filter above guarantees SpecVersionId has a value here, which makes
                // the null-forgiving access hold.
                projections[endpoint.Id] = BuildResponseProjection(
                    endpoint,
                    endpoint.SpecVersionId!.Value,
                    schemaLookup);
            }
        }

        return projections;
    }

    /// <summary>
    /// Loads only non-deleted responses and their schemas; the request body is not included.
    /// </summary>
    private Task<Endpoint?> LoadEndpointForProjectionAsync(
        long endpointId,
        CancellationToken cancellationToken)
    {
        return _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken);
    }

    private async Task<DraftResponseProjectionDto> BuildResponseProjectionAsync(
        Endpoint endpoint,
        long specVersionId,
        CancellationToken cancellationToken)
    {
        // Builds a fresh schema lookup for this single endpoint's specification on every call.
        var schemaLookup = await BuildSchemaLookupAsync(endpoint.ApiSpecificationId, cancellationToken);
        return BuildResponseProjection(endpoint, specVersionId, schemaLookup);
    }

    /// <summary>
    /// With overwrite false the first schema stored under a key is kept; text that fails to parse
    /// leaves the object unchanged, including any earlier entry under that key.
    /// </summary>
    private static void AddSchema(JsonObject schemas, string key, string jsonSchema, bool overwrite)
    {
        if (!overwrite && schemas.ContainsKey(key))
        {
            return;
        }

        try
        {
            // The indexer assignment replaces an existing entry, which is what makes overwrite
            // true take effect.
            schemas[key] = JsonNode.Parse(jsonSchema);
        }
        catch (JsonException)
        {
            // Ignore invalid schema documents during resolution.
        }
    }
}
