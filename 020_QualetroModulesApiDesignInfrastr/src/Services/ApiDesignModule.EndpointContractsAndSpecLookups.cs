using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Implementation of IApiDesignModule that exposes ApiDesign read operations
/// </summary>
public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    /// <summary>
    /// Picks the response entry (status code + captured shape) that Live Baselines should show
    /// by default, projecting both the cached bytes AND the FK-form <see cref="Schema"/> when
    /// the EndpointResponse is dual-written (US-5.3 T6). Order of preference: 200, 201, 204,
    /// otherwise lowest 2xx (200-299), otherwise lowest status code present.
    /// </summary>
    private static DraftResponseProjectionDto? BuildResponseProjection(Endpoint endpoint, long specVersionId, Dictionary<string, string> schemaLookup)
    {
        // Ranking maps 200, 201 and 204 to 0, 1 and 2, any other 2xx to 3, and everything else to
        // its own code. Example: with responses 404, 202 and 201 the ranks are 404, 3 and 1, so
        // 201 wins; with only 404 and 500, 404 wins. Ties keep the collection's order, since
        // OrderBy is stable.
        EndpointResponse? primary = endpoint.Responses
            .OrderBy(r => r.StatusCode switch
            {
                200 => 0,
                201 => 1,
                204 => 2,
                >= 200 and < 300 => 3,
                _ => r.StatusCode
            })
            .FirstOrDefault();

        // Prefer the FK-form schema's materialized JsonSchema (US-5.3 T6). Falls back to the
        // legacy EndpointResponse.SchemaJson column when Schema is null (pre-Phase-3 row).
        string? schemaJson = primary?.Schema?.JsonSchema ?? primary?.SchemaJson;

        // The projection is always returned, even when the endpoint has no responses; example,
        // captured schema and schema id are then null, while version id and lookup are still set.
        return new DraftResponseProjectionDto(
            SpecVersionId: specVersionId,
            ResponseExample: primary?.Example,
            ResponseSchemaJson: schemaJson,
            ResponseSchemaId: primary?.SchemaId,
            SchemaLookup: schemaLookup!);
    }

    private async Task<EndpointContractDto> BuildEndpointContractDtoAsync(Endpoint endpoint, CancellationToken cancellationToken)
    {
        string? requestBodySchemaJson = null;
        // An endpoint without a request body yields a null request schema rather than an empty
        // string.
        if (endpoint.RequestBody != null)
        {
            // Prefer the FK path (US-5.3 T6); fall back to the legacy LONGTEXT column for
            // pre-Phase-3 rows whose Schema FK is still NULL.
            requestBodySchemaJson = endpoint.RequestBody.Schema?.JsonSchema ?? endpoint.RequestBody.SchemaJson;
        }

        // Unlike the primary-response projection, this keeps every response status, each with its
        // FK-form schema when present, else the legacy column.
        List<EndpointResponseSchemaDto> responseSchemas = endpoint.Responses
            .Select(r => new EndpointResponseSchemaDto(
                r.StatusCode,
                r.Schema?.JsonSchema ?? r.SchemaJson,
                r.Schema?.PublicId))
            .ToList();

        string? componentSchemasJson = null;
        // Ordinal matching is enough because the prefix is a fixed literal; a null schema counts
        // as "no reference".
        if (requestBodySchemaJson?.Contains(ComponentSchemaRefPrefix, StringComparison.Ordinal) == true
            || responseSchemas.Any(r => r.SchemaJson?.Contains(ComponentSchemaRefPrefix, StringComparison.Ordinal) == true))
        {
            // Only a request body or response schema that references a shared component triggers
            // this extra per-spec lookup; contracts with no such reference return a null component
            // payload and skip the query.
            componentSchemasJson = await BuildComponentSchemasJsonAsync(endpoint.ApiSpecificationId, cancellationToken);
        }

        return new EndpointContractDto(
            endpoint.Id,
            endpoint.PublicId,
            endpoint.Path,
            endpoint.Method.ToString().ToLowerInvariant(),
            requestBodySchemaJson,
            responseSchemas,
            endpoint.SpecVersionId,
            componentSchemasJson);
    }

    /// <inheritdoc/>
    public async Task<long?> GetSpecVersionIdByPublicIdAsync(Guid versionPublicId, CancellationToken cancellationToken = default)
    {
        // This lookup does not check the spec, so it must not be used where the version id comes
        // from a caller in another tenant.
        return await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == versionPublicId && !v.IsDeleted)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Tenant-safe variant of <see cref="GetSpecVersionIdByPublicIdAsync"/> — adds the
    /// specId equality predicate so an authenticated-Customer attacker can't bind a
    /// Collection Version for one org's spec to another org's Collection by guessing
    /// version public ids. Use this on every authenticated boundary (ACL handlers);
    /// keep the unscoped variant only for internal/admin flows.
    /// </remarks>
    public async Task<long?> GetSpecVersionIdInSpecAsync(Guid versionPublicId, long specId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == versionPublicId && v.ApiSpecificationId == specId && !v.IsDeleted)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<EndpointContractDto>> GetEndpointsBySpecAsync(long specId, long? specVersionId = null, CancellationToken cancellationToken = default)
    {
        // Soft-deleted responses are filtered inside the Include, so deleted responses never reach
        // the DTO even when their endpoint is live.
        IQueryable<Endpoint> query = _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.RequestBody)!
                .ThenInclude(rb => rb.Schema)
            .Where(e => e.ApiSpecificationId == specId && !e.IsDeleted);

        // With no version id, endpoints from every version of the spec are returned together,
        // ordered only by SortOrder.
        if (specVersionId.HasValue)
        {
            query = query.Where(e => e.SpecVersionId == specVersionId.Value);
        }

        // Ordering by SortOrder happens in the database, before projection, so the returned list
        // keeps the authored endpoint order.
        List<Endpoint> endpoints = await query.OrderBy(e => e.SortOrder).ToListAsync(cancellationToken);

        return endpoints.Select(endpoint =>
        {
            string? requestBodySchemaJson = null;
            if (endpoint.RequestBody != null)
            {
                // FK path (US-5.3 T6) preferred; legacy column fallback for pre-migration rows.
                requestBodySchemaJson = endpoint.RequestBody.Schema?.JsonSchema ?? endpoint.RequestBody.SchemaJson;
            }

            List<EndpointResponseSchemaDto> responseSchemas = endpoint.Responses
                .Select(r => new EndpointResponseSchemaDto(
                    r.StatusCode,
                    r.Schema?.JsonSchema ?? r.SchemaJson,
                    r.Schema?.PublicId))
                .ToList();

            // Component schemas are never resolved in this bulk path; the last argument is always
            // null, unlike the single-contract builder.
            return new EndpointContractDto(
                endpoint.Id,
                endpoint.PublicId,
                endpoint.Path,
                endpoint.Method.ToString().ToLowerInvariant(),
                requestBodySchemaJson,
                responseSchemas,
                endpoint.SpecVersionId,
                null);
        }).ToList();
    }

    /// <inheritdoc/>
    public async Task<string?> GetSpecBasePathAsync(long specId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == specId && !s.IsDeleted)
            .Select(s => s.BasePath)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<string?> GetSpecBasePathByEndpointIdAsync(long endpointId, CancellationToken cancellationToken = default)
    {
        // Joining with a filter on non-deleted specs means an endpoint under a deleted spec
        // returns null, the same as a missing endpoint.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == endpointId && !e.IsDeleted)
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking().Where(s => !s.IsDeleted),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => s.BasePath)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<EndpointMonitoringInfoDto>> GetEndpointsForMonitoringAsync(long specId, long? specVersionId = null, CancellationToken cancellationToken = default)
    {
        // Schemas are not included here because the monitoring check only reads SchemaJson and the
        // SchemaId foreign key, which do not need the navigation loaded.
        IQueryable<Endpoint> query = _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
            .Where(e => e.ApiSpecificationId == specId && !e.IsDeleted);

        if (specVersionId.HasValue)
        {
            query = query.Where(e => e.SpecVersionId == specVersionId.Value);
        }

        List<Endpoint> endpoints = await query.OrderBy(e => e.SortOrder).ToListAsync(cancellationToken);

        return endpoints.Select(endpoint =>
        {
            // Only path-located parameters count; query and header parameters do not set the
            // path-parameter flag.
            var pathParamNames = endpoint.Parameters
                .Where(p => p.In == ParameterLocation.Path)
                .Select(p => p.Name)
                .ToList();

            // Check if there's a schema to capture (for auto-capture)
            bool hasSchema = endpoint.Responses.Any(r =>
                r.StatusCode >= 200 && r.StatusCode < 300 &&
                (r.SchemaJson != null || r.SchemaId.HasValue));

            return new EndpointMonitoringInfoDto(
                endpoint.Id,
                endpoint.PublicId,
                endpoint.Path,
                endpoint.Method.ToString().ToLowerInvariant(),
                endpoint.OperationId,
                endpoint.Summary,
                pathParamNames.Count > 0,
                pathParamNames,
                hasSchema);
        }).ToList();
    }

    /// <summary>
    /// An unknown or deleted spec yields an empty list, the same as a spec with no live endpoints.
    /// </summary>
    public async Task<IReadOnlyList<long>> GetEndpointIdsBySpecPublicIdAsync(
        Guid specPublicId,
        CancellationToken cancellationToken = default)
    {
        // Two-step resolution without a join — the join would force the result back through
        // the spec ENTITY rather than just an id list. Direct projection keeps the query thin.
        long? specId = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (specId is null)
            return Array.Empty<long>();

        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId.Value && !e.IsDeleted)
            .Select(e => e.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<SpecBasicInfoDto?> GetSpecByPublicIdAsync(
        Guid specPublicId,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => new SpecBasicInfoDto(s.Id, s.PublicId, s.Name))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Leaving out the organization predicate would turn this into the unscoped
    /// GetSpecByPublicIdAsync lookup.
    /// </summary>
    public async Task<SpecBasicInfoDto?> GetSpecInOrgAsync(
        Guid specPublicId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // Apply the query filter explicitly + check org-membership — defense in depth against
        // cross-tenant access paths even if the global filter is somehow bypassed (IgnoreQueryFilters,
        // dev-bypass mode). Returns null when the spec doesn't exist OR belongs to another tenant.
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId
                && s.OrganizationId == organizationId
                && !s.IsDeleted)
            .Select(s => new SpecBasicInfoDto(s.Id, s.PublicId, s.Name))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Ids that match no live spec are left out of the dictionary, and an empty input returns
    /// without querying.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, SpecBasicInfoDto>> GetSpecInfoByIdsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken = default)
    {
        if (specIds.Count == 0)
            return new Dictionary<long, SpecBasicInfoDto>();

        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => specIds.Contains(s.Id) && !s.IsDeleted)
            .ToDictionaryAsync(
                s => s.Id,
                s => new SpecBasicInfoDto(s.Id, s.PublicId, s.Name),
                cancellationToken);
    }
}
