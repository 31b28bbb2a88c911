/*
 * Resolves API specifications, endpoints and spec versions between internal numeric ids and public
 * GUIDs, and builds read-only views of them for other modules. Every query runs against
 * ApiDesignDbContext with AsNoTracking, so nothing loaded here is tracked for saving. Single
 * lookups return null when no row matches, and batch lookups return an empty map at once for empty
 * input and otherwise a map holding only the keys that matched. Project and organization scoping
 * of endpoints goes through their ApiSpecification, and most queries add an explicit !IsDeleted
 * condition. GetEndpointContractAsync gathers an endpoint's request and response schemas and, when
 * they reference component schemas, attaches the spec's component map through
 * BuildComponentSchemasJsonAsync.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Notifications.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ISender _mediator;
    private readonly IProjectsModule _projectsModule;

    /// <summary>
    /// Prefix of local component $ref targets; GetEndpointContractAsync searches the raw schema
    /// text for it to decide whether the spec's component schemas must be loaded.
    /// </summary>
    private const string ComponentSchemaRefPrefix = "#/components/schemas/";

    public ApiDesignModule(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher, ICurrentUserService currentUser, ISender mediator, IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _mediator = mediator;
        _projectsModule = projectsModule;
    }

    /// <summary>
    /// Yields the spec's project id only when the spec belongs to the given organization and is not
    /// soft-deleted; the cast to long? makes a miss come back as null instead of 0.
    /// </summary>
    public async Task<long?> GetProjectIdBySpecIdAsync(long specId, long organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == specId && s.OrganizationId == organizationId && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<long?> GetProjectIdByEndpointIdAsync(long endpointId, long organizationId, CancellationToken cancellationToken = default)
    {
        // Organization scoping follows the endpoint's ApiSpecification. A spec id that
        // does not match, or a soft-deleted endpoint, returns null.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == endpointId && !e.IsDeleted)
            .Join(_dbContext.ApiSpecifications.AsNoTracking().Where(s => s.OrganizationId == organizationId),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => (long?)s.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Maps each requested spec id to its highest-numbered version with Published status, loading
    /// all matching published rows in one query and picking per spec in memory.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, LatestPublishedVersionInfo>> GetLatestPublishedVersionsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken = default)
    {
        // Returning early avoids sending a query whose Contains list is empty.
        if (specIds.Count == 0)
            return new Dictionary<long, LatestPublishedVersionInfo>();

        // Walk SpecVersions for the requested specs in version-number-descending order;
        // the first Published row per spec is its latest manual publish. Snapshot-based
        // publishes (Status remains Draft after IPublishSpecService.PublishAsync) are
        // intentionally excluded — they are modeled separately via SpecPublishedSnapshot
        // and surfaced by IApiDesignGovernance.GetSpecVersions when callers need them.
        var publishedVersions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId)
                && v.Status == VersionStatus.Published
                && !v.IsDeleted)
            .OrderByDescending(v => v.VersionNumber)
            .Select(v => new
            {
                v.ApiSpecificationId,
                v.Id,
                v.VersionNumber,
                SpecPublicId = _dbContext.ApiSpecifications
                    .Where(s => s.Id == v.ApiSpecificationId)
                    .Select(s => s.PublicId)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // Capacity is sized to the request, but specs with no published version get no key at all,
        // so callers must look keys up with TryGetValue or ContainsKey.
        var result = new Dictionary<long, LatestPublishedVersionInfo>(specIds.Count);
        foreach (var pv in publishedVersions)
        {
            // Rows are ordered by VersionNumber descending across all specs together, so within
            // each spec the first row seen is its highest published version and later rows are
            // skipped. Example: spec 7 with published versions 3 and 5 arrives as 5 then 3, and
            // version 5 is kept.
            if (!result.ContainsKey(pv.ApiSpecificationId))
            {
                result[pv.ApiSpecificationId] = new LatestPublishedVersionInfo(
                    pv.Id,
                    pv.VersionNumber,
                    pv.SpecPublicId);
            }
        }

        return result;
    }

    public async Task<long?> GetSpecIdByPublicIdAsync(Guid specPublicId, CancellationToken cancellationToken = default)
    {
        // Not scoped to an organization or project: any non-deleted spec with this public id
        // matches.
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Same match as GetSpecIdByPublicIdAsync plus a project check, so a spec in another project
    /// returns null exactly as a missing one does.
    /// </summary>
    public async Task<long?> GetSpecIdInProjectAsync(Guid specPublicId, long projectId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Soft-deleted endpoints are included, so a non-null result does not mean the endpoint is
    /// still live.
    /// </summary>
    public async Task<long?> GetEndpointIdByPublicIdAsync(Guid endpointPublicId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Endpoints
            .IgnoreQueryFilters(["SoftDelete"]) // its caller looks up an endpoint just deleted
            .AsNoTracking()
            .Where(e => e.PublicId == endpointPublicId)
            .Select(e => (long?)e.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<long?> GetEndpointIdInProjectAsync(Guid endpointPublicId, long projectId, CancellationToken cancellationToken = default)
    {
        // Project membership is tested with a correlated Any over ApiSpecifications, so an
        // endpoint whose spec sits in another project returns null, indistinguishable from a
        // missing endpoint.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.PublicId == endpointPublicId &&
                        _dbContext.ApiSpecifications.Any(s => s.Id == e.ApiSpecificationId && s.ProjectId == projectId) &&
                        !e.IsDeleted)
            .Select(e => (long?)e.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Reverse of GetEndpointIdByPublicIdAsync; it adds no IsDeleted condition of its own, leaving
    /// soft-deleted rows to the context's query filters.
    /// </summary>
    public async Task<Guid?> GetEndpointPublicIdByIdAsync(long endpointId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == endpointId)
            .Select(e => (Guid?)e.PublicId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyDictionary<long, Guid>> GetEndpointPublicIdsByIdsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default)
    {
        if (endpointIds.Count == 0)
            return new Dictionary<long, Guid>();

        // Requested ids with no row are simply absent from the returned map.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => endpointIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.PublicId, cancellationToken);
    }

    public async Task<IReadOnlyDictionary<Guid, long>> GetEndpointIdsByPublicIdsAsync(
        IReadOnlyCollection<Guid> endpointPublicIds,
        CancellationToken cancellationToken = default)
    {
        if (endpointPublicIds.Count == 0)
            return new Dictionary<Guid, long>();

        // Keyed by PublicId, so ToDictionaryAsync would throw if two non-deleted endpoints shared
        // the same public id.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => endpointPublicIds.Contains(e.PublicId) && !e.IsDeleted)
            .ToDictionaryAsync(e => e.PublicId, e => e.Id, cancellationToken);
    }

    public async Task<IReadOnlyDictionary<Guid, long>> GetEndpointIdsInProjectAsync(
        IReadOnlyCollection<Guid> endpointPublicIds,
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Empty input returns an empty map without a query; the existing project join below then
        // drops endpoints of other projects.
        if (endpointPublicIds.Count == 0)
            return new Dictionary<Guid, long>();

        // Endpoints are matched to the project through their ApiSpecification, so an
        // endpoint whose spec belongs to another project is left out of the map.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => endpointPublicIds.Contains(e.PublicId)
                && _dbContext.ApiSpecifications.Any(s => s.Id == e.ApiSpecificationId && s.ProjectId == projectId)
                && !e.IsDeleted)
            .ToDictionaryAsync(e => e.PublicId, e => e.Id, cancellationToken);
    }

    public async Task<IReadOnlyDictionary<long, SpecVersionDto>> GetSpecVersionsByIdsAsync(
        IReadOnlyCollection<long> specVersionIds,
        CancellationToken cancellationToken = default)
    {
        if (specVersionIds.Count == 0)
            return new Dictionary<long, SpecVersionDto>();

        // Builds a DTO per found non-deleted version; the last DTO argument is left null in this
        // batch form, and versions not found or deleted have no key.
        return await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specVersionIds.Contains(v.Id) && !v.IsDeleted)
            .ToDictionaryAsync(
                v => v.Id,
                v => new SpecVersionDto(
                    v.PublicId,
                    v.VersionNumber,
                    v.Status,
                    v.CreatedAt,
                    v.PublishedAt,
                    v.PublishTarget,
                    null),
                cancellationToken);
    }

    /// <summary>
    /// Returns null for a missing or soft-deleted endpoint; otherwise the contract holds the body
    /// schema, every non-deleted response schema and, when needed, the spec's component schemas.
    /// </summary>
    public async Task<EndpointContractDto?> GetEndpointContractAsync(long endpointId, CancellationToken cancellationToken = default)
    {
        // The filtered Include loads only non-deleted responses, and the ThenInclude calls bring
        // the linked Schema rows in the same query so no lazy loads follow.
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken);

        if (endpoint == null)
            return null;

        // Stays null when the endpoint has no request body, which also keeps it from triggering
        // the component lookup below.
        string? requestBodySchemaJson = null;
        if (endpoint.RequestBody != null)
        {
            // Single Schema row per body — JsonSchema is sourced from it.
            // SchemaJson remains as a read-path fallback for rows without a linked Schema.
            requestBodySchemaJson = endpoint.RequestBody.Schema?.JsonSchema ?? endpoint.RequestBody.SchemaJson;
        }

        // Each response prefers its linked Schema's JsonSchema and falls back to SchemaJson; the
        // schema PublicId is null when no Schema row is linked.
        var responseSchemas = endpoint.Responses.Select(r => new EndpointResponseSchemaDto(
            r.StatusCode,
            r.Schema?.JsonSchema ?? r.SchemaJson,
            r.Schema?.PublicId)).ToList();

        // When the request body or any response references #/components/schemas/, include the
        // spec-level component map so consumers don't have to fetch
        // the snapshot again to resolve $refs.
        string? componentSchemasJson = null;
        // The check is a plain ordinal substring match on the raw JSON text, so any request body or
        // response whose schema text contains the prefix triggers the extra component query.
        if (requestBodySchemaJson?.Contains(ComponentSchemaRefPrefix, StringComparison.Ordinal) == true
            || responseSchemas.Any(r => r.SchemaJson?.Contains(ComponentSchemaRefPrefix, StringComparison.Ordinal) == true))
        {
            // One query for the whole spec regardless of how many references were found, keyed by
            // the endpoint's ApiSpecificationId; when no reference is found this stays null.
            componentSchemasJson = await BuildComponentSchemasJsonAsync(endpoint.ApiSpecificationId, cancellationToken);
        }

        // The HTTP method is the enum member's name lowercased with invariant culture, so the text
        // does not vary with the server's culture settings.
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

    public async Task<IReadOnlyDictionary<long, EndpointBasicInfoDto>> GetEndpointBasicInfoByIdsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default)
    {
        // Empty input returns an empty map without querying.
        if (endpointIds.Count == 0)
            return new Dictionary<long, EndpointBasicInfoDto>();

        // Method text is produced the same lowercased way as in GetEndpointContractAsync, so both
        // views agree; ids not found or soft-deleted get no entry.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => endpointIds.Contains(e.Id) && !e.IsDeleted)
            .ToDictionaryAsync(
                e => e.Id,
                e => new EndpointBasicInfoDto(
                    e.Id,
                    e.PublicId,
                    e.Path,
                    e.Method.ToString().ToLowerInvariant()),
                cancellationToken);
    }
}
