/*
 * Implements the API-design module's several facade interfaces in one class. Most members pack
 * their arguments into a MediatR command or query and return the handler's response, or only its
 * Success flag. A few members work directly against the databases. UpdateEndpointAsync reads the
 * stored endpoint and merges partial input into a full update command. DiffSpecificationsAsync
 * loads schema names and types for two specifications and compares them with DiffEngine. Where
 * ownership is checked here, the specification's project id is read from the ApiDesign context and
 * then matched to the organization in the separate Projects context; no call depends on an earlier
 * one.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpoint;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemas;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Entities;

#nullable enable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class ApiDesignModule(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IMemoryCache cache,
    IHostEnvironment environment,
    ILogger<ApiDesignModule> logger,
    IMediator mediator) : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    /// <summary>
    /// Fields copy the primary-constructor parameters. The two database contexts are separate, so
    /// organization ownership can't be read through one join: code reads a project id from one
    /// context and looks it up in the other.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;
    private readonly IMemoryCache _cache = cache;
    /// <summary>
    /// Read only by GetBuildFlags, to report whether the host runs in the Development environment.
    /// </summary>
    private readonly IHostEnvironment _environment = environment;
    private readonly ILogger<ApiDesignModule> _logger = logger;
    private readonly IMediator _mediator = mediator;

    // --- Specifications ---

    public async Task<Guid?> CreateApiSpecificationAsync(long projectId, long organizationId, string key, string name, string format, string? description, long userId, CancellationToken cancellationToken)
    {
        // The method takes projectId before organizationId, but the command takes organizationId
        // first. Keep this swap in mind when editing either signature.
        var command = new CreateApiSpecificationCommand(organizationId, projectId, key, name, format, description, userId);
        
        return await _mediator.Send(command, cancellationToken);
    }

    public async Task<bool> UpdateApiSpecificationAsync(long organizationId, Guid specPublicId, string? name, string? description, string? version, long? activeSpecVersionId, long userId, byte[]? rowVersion, CancellationToken cancellationToken)
    {
        // Null name, description or version are passed through unchanged, and rowVersion travels
        // with the command. Only the Success flag of the handler's result reaches the caller, so
        // its other details are dropped here.
        var command = new UpdateApiSpecificationCommand(organizationId, specPublicId, name, description, version, activeSpecVersionId, userId, rowVersion);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    public async Task<bool> DeleteApiSpecificationAsync(long organizationId, Guid specPublicId, long userId, byte[]? rowVersion, CancellationToken cancellationToken)
    {
        // Identified by public Guid rather than internal id. A false return is the only signal the
        // caller gets.
        var command = new DeleteApiSpecificationCommand(organizationId, specPublicId, userId, rowVersion);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    public async Task<bool> SetActiveSpecVersionAsync(long organizationId, Guid specPublicId, Guid versionPublicId, long userId, CancellationToken cancellationToken)
    {
        // Both the specification and the version are addressed by public id, while
        // UpdateApiSpecificationAsync takes the active version as an internal long id.
        var command = new SetActiveSpecVersionCommand(organizationId, specPublicId, versionPublicId, userId);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    public async Task<GetApiSpecificationsResponse> GetApiSpecificationsAsync(long organizationId, int? projectId, CancellationToken cancellationToken)
    {
        // projectId is an int? here, while CreateApiSpecificationAsync takes a long. A null value
        // is passed on as-is to the query.
        var query = new GetApiSpecificationsQuery(organizationId, projectId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetApiSpecificationResponse?> GetApiSpecificationAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken)
    {
        var query = new GetApiSpecificationQuery(organizationId, specPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetSpecVersionHistoryResponse> GetSpecVersionHistoryAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken)
    {
        // Returns the handler's response unchanged; this class does no filtering or paging of its
        // own.
        var query = new GetSpecVersionHistoryQuery(organizationId, specPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    // --- Folders ---

    public async Task<GetSpecFoldersResponse> GetSpecFoldersAsync(long organizationId, int specificationId, CancellationToken cancellationToken)
    {
        // The specification is addressed by an int internal id here, unlike the Guid-based members
        // around it.
        var query = new GetSpecFoldersQuery(organizationId, specificationId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Guid?> CreateSpecFolderAsync(long organizationId, long specificationId, long? parentFolderId, string name, int displayOrder, long userId, CancellationToken cancellationToken)
    {
        // Creation uses internal long ids for the specification and parent folder. A null
        // parentFolderId is passed as-is, and the new public id or null comes back.
        var command = new CreateSpecFolderCommand(organizationId, specificationId, parentFolderId, name, displayOrder, userId);
        return await _mediator.Send(command, cancellationToken);
    }

    public async Task<bool> UpdateSpecFolderAsync(long organizationId, Guid folderPublicId, Guid? parentFolderPublicId, string name, int displayOrder, long userId, byte[]? rowVersion, CancellationToken cancellationToken)
    {
        // Updates address the folder and its new parent by public Guid, unlike creation, which
        // takes internal ids.
        var command = new UpdateSpecFolderCommand(organizationId, folderPublicId, parentFolderPublicId, name, displayOrder, userId, rowVersion);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    // --- Endpoints ---

    public async Task<GetEndpointsResponse> GetEndpointsAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken, int? projectId = null)
    {
        // projectId comes after the cancellation token so it can stay optional; callers that omit
        // it send a null project filter.
        var query = new GetEndpointsQuery(organizationId, specPublicId, projectId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<bool> UpdateEndpointAsync(long endpointId, long organizationId, string? method, string? path, string? summary, string? description, long userId, CancellationToken cancellationToken)
    {
        // Loads a read-only projection of the live endpoint, including the fields the caller can't
        // change (operation id, tags, deprecation, notes, row version), so they can be carried
        // unchanged into the full update command.
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == endpointId && !e.IsDeleted)
            .Select(e => new { e.PublicId, e.ApiSpecificationId, e.SpecVersionId, e.Path, e.Method, e.Summary, e.Description, e.OperationId, e.Tags, e.IsDeprecated, e.InternalNotes, e.RowVersion })
            .FirstOrDefaultAsync(cancellationToken);

        // The update command needs a spec version public id, so an endpoint not bound to a version
        // is rejected as well as a missing or soft-deleted one.
        if (endpoint == null || endpoint.SpecVersionId == null) return false;

        // Gives the specification's public id for the command and its project id for the
        // organization check below.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == endpoint.ApiSpecificationId && !s.IsDeleted)
            .Select(s => new { s.PublicId, s.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null) return false;

        // FirstOrDefaultAsync on a Guid projection yields Guid.Empty when no row matches, which is
        // why the next line tests for Guid.Empty instead of null.
        var specVersionPublicId = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.Id == endpoint.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        if (specVersionPublicId == Guid.Empty) return false;

        // Check organization access
        var projectPublicId = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == spec.ProjectId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        if (projectPublicId == Guid.Empty) return false;

        // The stored method is kept unless the input is non-blank and parses case-insensitively as
        // an HttpMethodType name. An unparseable value silently keeps the old method rather than
        // failing.
        var parsedMethod = endpoint.Method;
        if (!string.IsNullOrWhiteSpace(method) && Enum.TryParse<HttpMethodType>(method, true, out var parsed))
        {
            parsedMethod = parsed;
        }

        // Tags are stored as a JSON string and the command wants an array. Malformed JSON is
        // swallowed, which leaves tags null. A stored JSON literal null deserializes to null too.
        string[]? tags = null;
        if (endpoint.Tags != null)
        {
            try { tags = JsonSerializer.Deserialize<string[]>(endpoint.Tags); } catch { /* ignore deserialization errors for tags */ }
        }

        // Merge rules differ per field. A blank or whitespace path keeps the stored path. Summary
        // and description fall back only on null, so "" clears them. Example: summary null keeps
        // "List users", while summary "" sends an empty summary.
        var command = new UpdateEndpointCommand(
            organizationId,
            projectPublicId,
            spec.PublicId,
            specVersionPublicId,
            endpoint.PublicId,
            string.IsNullOrWhiteSpace(path) ? endpoint.Path : path,
            parsedMethod,
            summary ?? endpoint.Summary,
            description ?? endpoint.Description,
            endpoint.OperationId,
            tags,
            endpoint.IsDeprecated,
            userId,
            endpoint.RowVersion,
            endpoint.InternalNotes);

        // The handler's result isn't inspected. true means only that all lookups succeeded and
        // Send returned without throwing.
        await _mediator.Send(command, cancellationToken);
        return true;
    }

    public async Task<bool> UpdateEndpointExampleAsync(long organizationId, Guid exampleId, string name, string? code, string language, string? description, bool isDefault, string? metaJson, byte[]? rowVersion, long userId, CancellationToken cancellationToken)
    {
        // The method takes rowVersion before userId, but the command takes userId before
        // rowVersion. Keep both orders in step when changing either.
        var command = new UpdateEndpointExampleCommand(organizationId, exampleId, name, code, language, description, isDefault, metaJson, userId, rowVersion);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    public async Task<GetEndpointsLookupResponse> GetEndpointsLookupAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken)
    {
        // Returns the lookup response as built by the handler for the specification's public id.
        var query = new GetEndpointsLookupQuery(organizationId, specPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Guid?> CreateEndpointAsync(long organizationId, Guid specPublicId, string method, string path, string? summary, string? description, long userId, CancellationToken cancellationToken)
    {
        // method is passed as the raw string. Unlike UpdateEndpointAsync, no HttpMethodType
        // parsing happens here.
        var command = new CreateEndpointCommand(organizationId, specPublicId, method, path, summary, description, userId);
        return await _mediator.Send(command, cancellationToken);
    }

    // --- Examples ---

    public async Task<GetEndpointExamplesResponse> GetEndpointExamplesAsync(long organizationId, Guid endpointPublicId, CancellationToken cancellationToken)
    {
        // Examples are listed by the endpoint's public id rather than the internal id used by
        // UpdateEndpointAsync.
        var query = new GetEndpointExamplesQuery(organizationId, endpointPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Guid?> AddEndpointExampleAsync(long organizationId, Guid endpointPublicId, string name, string? code, string language, string? description, bool isDefault, string? metaJson, long userId, CancellationToken cancellationToken)
    {
        // isDefault and metaJson are passed through as given. The new example's public id, or
        // null, is returned from the handler.
        var command = new AddEndpointExampleCommand(organizationId, endpointPublicId, name, code, language, description, isDefault, metaJson, userId);
        return await _mediator.Send(command, cancellationToken);
    }

    // --- Bulk import ---

    public async Task<bool> BulkImportEndpointsAsync(
        long organizationId,
        Guid specPublicId,
        Guid? specVersionPublicId,
        IReadOnlyList<Contracts.Models.ApiV1EndpointInputModel> items,
        long userId,
        CancellationToken cancellationToken,
        bool overwriteExistingEndpoints = false)
    {
        // specVersionPublicId may be null and is forwarded as-is. overwriteExistingEndpoints
        // defaults to false when callers omit it. The method returns true whenever Send completes
        // without throwing, regardless of what the handler produced.
        var command = new BulkImportApiSpecCommand(organizationId, specPublicId, specVersionPublicId, items, userId, overwriteExistingEndpoints);
        await _mediator.Send(command, cancellationToken);
        return true;
    }

    // --- Schemas ---

    public async Task<GetSchemasResponse> GetSchemasAsync(long organizationId, Guid specVersionPublicId, CancellationToken cancellationToken)
    {
        // Schemas are scoped by spec version public id, whereas the dependency, usage and
        // render-data calls below take an internal schema id.
        var query = new GetSchemasQuery(organizationId, specVersionPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetSchemaStudioGraphResponse> GetSchemaStudioGraphAsync(long organizationId, Guid specVersionPublicId, CancellationToken cancellationToken)
    {
        // Forwards the version id to a separate graph query; no shaping of the graph happens in
        // this class.
        var query = new GetSchemaStudioGraphQuery(organizationId, specVersionPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetSpecFilterMetadataResponse> GetSpecFilterMetadataAsync(long organizationId, Guid specVersionPublicId, CancellationToken cancellationToken)
    {
        // Filter metadata is keyed by spec version, unlike GetSpecSchemaMetadataAsync below, which
        // is keyed by specification.
        var query = new GetSpecFilterMetadataQuery(organizationId, specVersionPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetSpecSchemaMetadataResponse> GetSpecSchemaMetadataAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken)
    {
        // Takes the specification's public id, not a version id.
        var query = new GetSpecSchemaMetadataQuery(organizationId, specPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetSchemaDependenciesResponse> GetSchemaDependenciesAsync(long organizationId, long schemaId, CancellationToken cancellationToken)
    {
        // schemaId is the internal long id.
        var query = new GetSchemaDependenciesQuery(organizationId, schemaId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetSchemaLookupResponse> GetSchemaLookupAsync(long organizationId, Guid specVersionPublicId, CancellationToken cancellationToken)
    {
        // Lookup items for the given spec version, returned unchanged.
        var query = new GetSchemaLookupQuery(organizationId, specVersionPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<string?> GetSchemaRenderDataAsync(long organizationId, long schemaId, CancellationToken cancellationToken)
    {
        // Only RenderDataJson is taken from the handler's result, so any other fields it carries
        // are dropped.
        var query = new GetSchemaRenderDataQuery(organizationId, schemaId);
        var result = await _mediator.Send(query, cancellationToken);
        return result.RenderDataJson;
    }

    public async Task<Guid?> CreateSchemaAsync(long organizationId, Guid specVersionPublicId, string name, string schemaType, string? description, long userId, CancellationToken cancellationToken)
    {
        // schemaType is passed as a string; parsing, if any, is left to the handler.
        var command = new CreateSchemaCommand(organizationId, specVersionPublicId, name, schemaType, description, userId);
        return await _mediator.Send(command, cancellationToken);
    }

    public async Task<bool> UpdateSchemaAsync(long organizationId, long schemaId, string name, string schemaType, string? description, long userId, byte[]? rowVersion, CancellationToken cancellationToken)
    {
        // Uses the shorter UpdateSchemaCommand form without render data or position.
        // UpdateSchemaRenderDataAsync below uses the longer form.
        var command = new UpdateSchemaCommand(organizationId, schemaId, name, schemaType, description, userId, rowVersion);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }
    
    public async Task<bool> UpdateSchemaRenderDataAsync(long organizationId, long schemaId, string name, string schemaType, string? description, string renderData, float? positionX, float? positionY, byte[]? rowVersion, long userId, CancellationToken cancellationToken)
    {
        // Pre-checks the schema by internal id, ignoring soft-deleted rows. The projected fields
        // serve only the null checks; just schemaId is sent on.
        var schema = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.Id == schemaId && !s.IsDeleted)
            .Select(s => new { s.PublicId, s.ApiSpecificationId, s.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken);

        // A schema not bound to a spec version is rejected before dispatch, just like one that is
        // missing or deleted.
        if (schema == null || schema.SpecVersionId == null) return false;

        // Same command as UpdateSchemaAsync but with renderData and the optional X/Y position
        // appended. Null positions are forwarded as null.
        var command = new UpdateSchemaCommand(organizationId, schemaId, name, schemaType, description, userId, rowVersion, renderData, positionX, positionY);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    public async Task<bool> UpdateEndpointSecurityRequirementsAsync(long organizationId, Guid endpointPublicId, Guid? securitySchemePublicId, Guid? securityRequirementGroupPublicId, string? scopesToAdd, string? scopesToRemove, long userId, CancellationToken ct)
    {
        // scopesToAdd and scopesToRemove are raw strings handed to the handler. This edits one
        // requirement, while SetEndpointSecurityRequirementsAsync replaces a set.
        var command = new UpdateEndpointSecurityRequirementsCommand(organizationId, endpointPublicId, securitySchemePublicId, securityRequirementGroupPublicId, scopesToAdd, scopesToRemove, userId);
        var result = await _mediator.Send(command, ct);
        return result.Success;
    }

    // --- Security Schemes ---

    public async Task<GetSecuritySchemesResponse> GetSecuritySchemesAsync(long organizationId, Guid specVersionPublicId, CancellationToken cancellationToken)
    {
        // Security schemes are listed per spec version public id.
        var query = new GetSecuritySchemesQuery(organizationId, specVersionPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Guid?> CreateSecuritySchemeAsync(long organizationId, Guid specVersionPublicId, string name, string schemeType, string? description, string? detailsJson, long userId, CancellationToken cancellationToken)
    {
        // detailsJson is forwarded as an unparsed string.
        var command = new CreateSecuritySchemeCommand(organizationId, specVersionPublicId, name, schemeType, description, detailsJson, userId);
        return await _mediator.Send(command, cancellationToken);
    }

    public async Task<bool> UpdateSecuritySchemeAsync(long organizationId, Guid schemePublicId, string? name, string? schemeType, string? description, string? detailsJson, long userId, byte[]? rowVersion, CancellationToken cancellationToken)
    {
        // Every descriptive field is nullable here and forwarded as given, along with rowVersion.
        var command = new UpdateSecuritySchemeCommand(organizationId, schemePublicId, name, schemeType, description, detailsJson, userId, rowVersion);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    // --- Security Requirements (Endpoint-level) ---

    public async Task<GetEndpointSecurityRequirementsResponse> GetEndpointSecurityRequirementsAsync(long organizationId, Guid endpointPublicId, CancellationToken cancellationToken)
    {
        // Reads the requirements for one endpoint by its public id.
        var query = new GetEndpointSecurityRequirementsQuery(organizationId, endpointPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<bool> SetEndpointSecurityRequirementsAsync(long organizationId, Guid endpointPublicId, IEnumerable<(Guid SchemePublicId, Guid GroupId, string? ScopesJson)> requirements, long userId, CancellationToken cancellationToken)
    {
        // Each tuple pairs a scheme public id with a group id and optional scopes JSON; the
        // sequence is handed over without enumeration here.
        var command = new SetEndpointSecurityRequirementsCommand(organizationId, endpointPublicId, requirements, userId);
        var result = await _mediator.Send(command, cancellationToken);
        return result.Success;
    }

    // --- Diff/Sync ---

    public async Task<bool> SyncProjectEntityLinksAsync(long organizationId, Guid schemaPublicId, IEnumerable<Guid> projectEntityPublicIds, long userId, CancellationToken cancellationToken)
    {
        // Returns true whenever Send completes without throwing; the handler's result isn't
        // examined.
        var command = new LinkSchemaProjectEntityCommand(organizationId, schemaPublicId, projectEntityPublicIds, userId);
        await _mediator.Send(command, cancellationToken);
        return true;
    }

    public async Task<SpecDiffResponse> DiffSpecificationsAsync(long organizationId, Guid previousSpecPublicId, Guid proposedSpecPublicId, CancellationToken cancellationToken)
    {
        // Each specification is checked separately, so one can be accessible while the other
        // isn't.
        var previousAccessible = await SpecificationBelongsToOrganizationAsync(organizationId, previousSpecPublicId, cancellationToken);
        var proposedAccessible = await SpecificationBelongsToOrganizationAsync(organizationId, proposedSpecPublicId, cancellationToken);

        // The access flag is captured into the predicate. When it is false, the query matches no
        // rows, so an inaccessible spec is compared as an empty list rather than causing an error.
        // Schemas from every version of the specification are included, not just the active one.
        var previousEntities = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => previousAccessible && s.SpecVersion!.ApiSpecification!.PublicId == previousSpecPublicId)
            .Select(s => new DiffEntity(s.Name, null, s.SchemaType.ToString(), null))
            .ToListAsync(cancellationToken);

        // Same projection as for the previous spec: only the name and the schema type as text fill
        // the DiffEntity, and the other two slots are null.
        var proposedEntities = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => proposedAccessible && s.SpecVersion!.ApiSpecification!.PublicId == proposedSpecPublicId)
            .Select(s => new DiffEntity(s.Name, null, s.SchemaType.ToString(), null))
            .ToListAsync(cancellationToken);

        // Example: if the previous spec is not in the organization and the proposed one has three
        // schemas, DiffEngine compares an empty list against those three.
        return DiffEngine.Compare(previousEntities, proposedEntities);
    }

    private async Task<bool> SpecificationBelongsToOrganizationAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken)
    {
        // Casting to long? makes a missing specification come back as null rather than 0, so it
        // can be told apart from a real project id.
        var specProjectId = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId)
            .Select(s => (long?)s.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (specProjectId == null) return false;

        var projectId = specProjectId.Value;
        // The specification belongs to the organization only when its project exists, isn't
        // soft-deleted and has a matching OrganizationId.
        return await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == projectId && p.OrganizationId == organizationId && !p.IsDeleted, cancellationToken);
    }

    public IReadOnlyDictionary<string, bool> GetBuildFlags(string format)
    {
        // Keys are looked up case-insensitively. NO_SCHEMAS is true only when format equals "zero"
        // ignoring case: "Zero" gives true, "zero2" gives false. A null format throws, since
        // Equals is called on it.
        return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["NO_SCHEMAS"] = format.Equals("zero", StringComparison.OrdinalIgnoreCase),
            ["DEBUG_MODE"] = _environment.IsDevelopment()
        };
    }

    public async Task<GetReferenceDataResponse> GetReferenceDataAsync(long organizationId, CancellationToken cancellationToken)
    {
        // Reference data is scoped only by organization.
        var query = new GetReferenceDataQuery(organizationId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Dtos.GetSchemaUsagesResponse> GetSchemaUsagesAsync(long organizationId, long schemaId, CancellationToken cancellationToken)
    {
        // The return type is the Dtos variant of GetSchemaUsagesResponse, kept apart from the AI
        // usage query further down.
        var query = new GetSchemaUsagesQuery(organizationId, schemaId);
        return await _mediator.Send(query, cancellationToken);
    }

    // --- Custom Specifications ---

    public async Task<GetCustomSpecificationsResponse> GetCustomSpecificationsAsync(long organizationId, Guid projectPublicId, CancellationToken cancellationToken)
    {
        // Custom specifications are listed per project public id.
        var query = new GetCustomSpecificationsQuery(organizationId, projectPublicId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<GetCustomSpecificationByPublicIdResponse?> GetCustomSpecificationByPublicIdAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken)
    {
        var query = new GetCustomSpecificationByPublicIdQuery(organizationId, specPublicId);
        // A null response is passed straight to the caller.
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<IReadOnlyList<CustomSpecificationLookupItem>> GetCustomSpecificationLookupAsync(long organizationId, Guid projectPublicId, CancellationToken cancellationToken)
    {
        var query = new GetCustomSpecificationLookupQuery(organizationId, projectPublicId);
        // Only the Specifications list of the handler's result is returned to the caller.
        var result = await _mediator.Send(query, cancellationToken);
        return result.Specifications;
    }

    public async Task<Guid?> UpsertCustomSpecificationsBatchAsync(long organizationId, long projectId, Guid projectEntityPublicId, Guid? sourceSpecificationPublicId, string name, string? description, IReadOnlyList<UpsertCustomSpecItem> items, long userId, CancellationToken cancellationToken)
    {
        // Mixes id kinds: an internal projectId, a public project entity id and an optional source
        // specification public id. Returns the handler's Guid or null.
        var command = new UpsertCustomSpecificationsBatchCommand(organizationId, projectId, projectEntityPublicId, sourceSpecificationPublicId, name, description, items, userId);
        return await _mediator.Send(command, cancellationToken);
    }

    // --- Specialized AI Queries ---

    public async Task<Application.Queries.GetSchemaForAi.GetSchemaForAiResponse> GetSchemaForAiAsync(long organizationId, long schemaId, CancellationToken cancellationToken)
    {
        // The AI queries use fully qualified types, kept apart from the similarly named non-AI
        // queries imported above.
        var query = new Application.Queries.GetSchemaForAi.GetSchemaForAiQuery(organizationId, schemaId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Application.Queries.SearchSchemasForAi.SearchSchemasForAiResponse> SearchSchemasForAiAsync(
        long organizationId,
        Guid? specVersionPublicId,
        string? searchTerm,
        int limit,
        CancellationToken cancellationToken)
    {
        // searchTerm and specVersionPublicId may be null, and limit is forwarded without bounds
        // checks here.
        var query = new Application.Queries.SearchSchemasForAi.SearchSchemasForAiQuery(organizationId, specVersionPublicId, searchTerm, limit);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Application.Queries.GetSchemaUsagesForAi.GetSchemaUsagesForAiResponse> GetSchemaUsagesForAiAsync(long organizationId, long schemaId, CancellationToken cancellationToken)
    {
        // Usage data for the AI path, keyed by internal schema id.
        var query = new Application.Queries.GetSchemaUsagesForAi.GetSchemaUsagesForAiQuery(organizationId, schemaId);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Application.Queries.SuggestSchemaChangeRisk.SuggestSchemaChangeRiskResponse> SuggestSchemaChangeRiskAsync(
        long organizationId,
        long schemaId,
        string? proposedName,
        string? proposedType,
        string? proposedDescription,
        string? proposedRenderData,
        bool linksChanged,
        bool attributesChanged,
        bool linkedEntitiesChanged,
        CancellationToken cancellationToken)
    {
        // Proposed values are nullable and forwarded as given. The three change flags are passed
        // as booleans for the handler to weigh.
        var query = new Application.Queries.SuggestSchemaChangeRisk.SuggestSchemaChangeRiskQuery(
            organizationId,
            schemaId,
            proposedName,
            proposedType,
            proposedDescription,
            proposedRenderData,
            linksChanged,
            attributesChanged,
            linkedEntitiesChanged);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Application.Queries.DetectSchemaBreakingChanges.DetectSchemaBreakingChangesResponse?> DetectSchemaBreakingChangesAsync(
        long organizationId,
        long schemaId,
        string? proposedName,
        string? proposedType,
        string? proposedDescription,
        string? proposedRenderData,
        CancellationToken cancellationToken)
    {
        // Same proposed fields as the risk query but without the change flags. The response may be
        // null.
        var query = new Application.Queries.DetectSchemaBreakingChanges.DetectSchemaBreakingChangesQuery(
            organizationId,
            schemaId,
            proposedName,
            proposedType,
            proposedDescription,
            proposedRenderData);
        return await _mediator.Send(query, cancellationToken);
    }

    public async Task<Application.Queries.GetApiImpactAnalysis.GetApiImpactAnalysisResponse?> GetApiImpactAnalysisAsync(
        long organizationId,
        long schemaId,
        CancellationToken cancellationToken)
    {
        // Impact analysis needs only the organization and the internal schema id, and its response
        // may be null.
        var query = new Application.Queries.GetApiImpactAnalysis.GetApiImpactAnalysisQuery(organizationId, schemaId);
        return await _mediator.Send(query, cancellationToken);
    }
}
