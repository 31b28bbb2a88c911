/*
 * Creates a new version of an API specification and, unless an empty version is asked for, fills
 * it with a copy of another version's content. Handle resolves the project and spec and checks the
 * version number's format and uniqueness. It then opens a transaction inside an EF Core execution
 * strategy, inserts the version and runs the copy chain before committing. Each copy method reads
 * the non-deleted rows of one kind from the source version, inserts new rows for the new version,
 * and returns an old-to-new Id dictionary that later steps use to relink foreign keys, so the
 * order of calls matters. After the commit a lifecycle event is published, with any failure only
 * logged, and a detail DTO of the new version is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSpecVersion;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles CreateSpecVersionCommand by resolving dependencies,
/// validating uniqueness, creating the entity, copying content if requested,
/// committing in a transaction, and publishing a lifecycle domain event.
/// </summary>
public class CreateSpecVersionCommandHandler : ICommandHandler<CreateSpecVersionCommand, SpecVersionDetailDto>
{
    /// <summary>
    /// Holds every entity this handler reads and writes except the project. The transaction is
    /// opened on this context, so every save made through it inside the retry delegate joins that
    /// transaction.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only for the project Id lookup at the start of Handle. It is a separate context and is
    /// not enlisted in the transaction below.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    /// <summary>
    /// Used only after the transaction has committed, to publish the lifecycle event.
    /// </summary>
    private readonly IPublisher _publisher;
    /// <summary>
    /// Supplies only the actor display name for the event; the creator Id stamped on every new row
    /// comes from the command instead.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateSpecVersionCommandHandler> _logger;

    public CreateSpecVersionCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<CreateSpecVersionCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Returns the new version's detail once it is committed. Validation, not-found and conflict
    /// errors are thrown before any row is written, except a missing copy source, which is thrown
    /// inside the transaction and so undoes the version insert.
    /// </summary>
    public async Task<SpecVersionDetailDto> Handle(CreateSpecVersionCommand request, CancellationToken cancellationToken)
    {
        // ================================================================
        // RESOLVE PUBLIC IDS
        // ================================================================

        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Projects to an anonymous type, which EF Core does not track, so ChangeTracker.Clear in
        // the retry delegate leaves these values intact and every attempt reuses spec.Id, Name and
        // PublicId. Filtering on projectId stops a spec public Id from another project from
        // matching.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId &&
                        s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        // A spec that exists but belongs to a different project also ends up here.
        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Validate semantic version format
        if (!SemanticVersion.TryParse(request.VersionNumber, out _))
            throw new ValidationException(
                $"Invalid version format: '{request.VersionNumber}'. Use semantic versioning (e.g., 1.0.0, 2.1.3).",
                "INVALID_VERSION_FORMAT");

        // Check for duplicate version number within spec
        var versionExists = await _dbContext.SpecVersions
            .AnyAsync(v => v.ApiSpecificationId == spec.Id &&
                           v.VersionNumber == request.VersionNumber,
                cancellationToken);

        // The existence check above does not filter on IsDeleted, so a soft-deleted version still
        // holds its number and blocks reuse of it.
        if (versionExists)
            throw new ConflictException(
                $"Version '{request.VersionNumber}' already exists for this specification.",
                "VERSION_EXISTS");

        // Create the new version
        var version = SpecVersion.Create(
            apiSpecificationId: spec.Id,
            versionNumber: request.VersionNumber,
            releaseNotes: request.ReleaseNotes);

        version.SetCreated(request.CreatorUserId);

        // ================================================================
        // CREATE VERSION WITH TRANSACTION
        // ================================================================

        var strategy = _dbContext.Database.CreateExecutionStrategy();
        // The delegate may run more than once under a retrying strategy. Retrying strategies
        // require a user-opened transaction to live inside the delegate so the whole unit can be
        // replayed. After ExecuteAsync returns, version refers to the instance built by the last
        // attempt, and that instance is what the event and the DTO read.
        await strategy.ExecuteAsync(async () =>
        {
            // await using disposes the transaction on every exit. If the delegate throws before
            // CommitAsync, disposal rolls back the version row and any copied rows.
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            // Drop entities tracked by an earlier attempt and build a fresh version entity, so a
            // rerun does not carry keys or states from a rolled-back transaction.
            _dbContext.ChangeTracker.Clear();
            version = SpecVersion.Create(
                apiSpecificationId: spec.Id,
                versionNumber: request.VersionNumber,
                releaseNotes: request.ReleaseNotes);
            version.SetCreated(request.CreatorUserId);

            _dbContext.SpecVersions.Add(version);
            // Saving here gives version.Id its key. The copy steps need it as the new
            // SpecVersionId, and GetLatestVersionIdAsync needs it to exclude the new version.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // ================================================================
            // COPY SHARED COMPONENTS + ENDPOINTS + TAGS IF REQUESTED
            // ================================================================

            if (!request.CreateEmpty)
            {
                // Stays null when neither copy option is set, and the new version is then left
                // empty even though CreateEmpty is false.
                long? sourceVersionId = null;

                // An explicit source public Id takes precedence over CopyFromLatest; when both are
                // set, CopyFromLatest is ignored.
                if (request.CopyFromVersionPublicId.HasValue)
                {
                    sourceVersionId = await GetVersionIdByPublicIdAsync(
                        spec.Id, request.CopyFromVersionPublicId.Value, cancellationToken);

                    // Throwing here, inside the delegate and before the commit, discards the
                    // version row that was already saved.
                    if (sourceVersionId == null)
                        throw new NotFoundException("Source version not found.", "SOURCE_VERSION_NOT_FOUND");
                }
                else if (request.CopyFromLatest)
                {
                    // The new version is already saved in this transaction and would otherwise be
                    // the newest, so its Id is passed for exclusion. A null result means no other
                    // live version exists, and the new version then stays empty without an error.
                    sourceVersionId = await GetLatestVersionIdAsync(
                        spec.Id, version.Id, cancellationToken);
                }

                if (sourceVersionId.HasValue)
                {
                    await CopyVersionContentAsync(
                        spec.Id, sourceVersionId.Value, version.Id,
                        request.CreatorUserId, cancellationToken);
                }
            }

            // Nothing from this attempt is committed until the version and all copied rows have
            // been saved.
            await transaction.CommitAsync(cancellationToken);
        });

        // ================================================================
        // PUBLISH LIFECYCLE EVENT
        // ================================================================
        try
        {
            // Falls back from the name to the email, and then to the literal Unknown when the
            // current user has neither.
            var actorDisplayName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // Published only after the commit, so the event always describes a version that was
            // stored. The catch below means a publishing failure is logged, and the caller still
            // receives the created version.
            await _publisher.Publish(
                ApiDesignLifecycleEvent.VersionCreated(
                    request.OrganizationId, projectId, request.ProjectPublicId,
                    request.CreatorUserId, actorDisplayName,
                    spec.PublicId, spec.Name,
                    version.PublicId, version.VersionNumber),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for version creation");
        }

        // Built from the in-memory entity of the final attempt. RowVersion is encoded as Base64 so
        // the byte array can travel as a string; Convert.ToBase64String throws if it is null.
        return new SpecVersionDetailDto(
            version.PublicId,
            version.VersionNumber,
            version.Status,
            version.ReleaseNotes,
            version.Changelog,
            version.CreatedAt,
            version.ModifiedAt,
            version.PublishedAt,
            version.DeprecatedAt,
            version.PublishTarget,
            version.Alias,
            version.SunsetAt,
            Convert.ToBase64String(version.RowVersion)
        );
    }

    /// <summary>
    /// Resolves a version public ID to its internal (long) Id within the given spec.
    /// Returns null if no version is found with that public ID.
    /// </summary>
    private async Task<long?> GetVersionIdByPublicIdAsync(
        long specId, Guid versionPublicId, CancellationToken ct)
    {
        // The cast to long? makes FirstOrDefaultAsync return null rather than 0 when nothing
        // matches, and Handle turns that null into SOURCE_VERSION_NOT_FOUND. Soft-deleted versions
        // and versions of other specs are never accepted as a source.
        return await _dbContext.SpecVersions
            .Where(v => v.ApiSpecificationId == specId &&
                        v.PublicId == versionPublicId && !v.IsDeleted)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Returns the Id of the most recent (newest CreatedAt) version for a spec,
    /// excluding the specified version (typically the newly created one).
    /// Returns null if this is the first version.
    /// </summary>
    private async Task<long?> GetLatestVersionIdAsync(
        long specId, long excludeVersionId, CancellationToken ct)
    {
        // Ordered by CreatedAt alone, and soft-deleted versions are skipped, so the newest live
        // version wins. With no rows, the nullable projection yields null rather than 0.
        return await _dbContext.SpecVersions
            .Where(v => v.ApiSpecificationId == specId &&
                        v.Id != excludeVersionId && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Copies all content from a source version to a new version:
    /// Shared Components → Folders (hierarchical) → Endpoints → Parameters → Responses → Request Bodies → Tags.
    /// </summary>
    private async Task CopyVersionContentAsync(
        long specId, long sourceVersionId, long newVersionId,
        long userId, CancellationToken ct)
    {
        // Copy shared reusable components first (schemas → parameters/responses/requestBodies)
        var schemaIdMapping = await CopySchemasAsync(specId, sourceVersionId, newVersionId, userId, ct);
        // Folders are copied before endpoints because each endpoint's folder reference is
        // rewritten through folderIdMapping.
        var folderIdMapping = await CopyFoldersAsync(specId, sourceVersionId, newVersionId, userId, ct);
        // The keys of the endpoint mapping later decide which parameters, responses, request
        // bodies and security assignments are read.
        var endpointIdMapping = await CopyEndpointsAsync(specId, sourceVersionId, newVersionId, folderIdMapping, userId, ct);
        // The three reusable component kinds take schemaIdMapping, so schemas must already be
        // copied; their own mappings then feed CopyEndpointChildrenAsync.
        var paramComponentMapping = await CopyParameterComponentsAsync(specId, sourceVersionId, newVersionId, schemaIdMapping, userId, ct);
        var responseComponentMapping = await CopyResponseComponentsAsync(specId, sourceVersionId, newVersionId, schemaIdMapping, userId, ct);
        var requestBodyComponentMapping = await CopyRequestBodyComponentsAsync(specId, sourceVersionId, newVersionId, schemaIdMapping, userId, ct);

        // Copy security scheme definitions
        var securitySchemeIdMapping = await CopySecuritySchemeComponentsAsync(specId, sourceVersionId, newVersionId, userId, ct);

        // Copy per-endpoint children with component references
        await CopyEndpointChildrenAsync(endpointIdMapping, schemaIdMapping, paramComponentMapping,
            responseComponentMapping, requestBodyComponentMapping, userId, ct);

        // Copy endpoint-security scheme assignments
        await CopyEndpointSecuritySchemesAsync(endpointIdMapping, securitySchemeIdMapping, userId, ct);

        // Tags are copied last and on their own: they are keyed only by spec and version, and no
        // Id mapping is produced or needed for them.
        await CopyEndpointTagsAsync(specId, sourceVersionId, newVersionId, userId, ct);
    }

    /// <summary>
    /// Copies Schemas from the source version, returning old-to-new Id mapping.
    /// </summary>
    private async Task<Dictionary<long, long>> CopySchemasAsync(
        long specId, long sourceVersionId, long newVersionId, long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();
        var sourceSchemas = await _dbContext.Schemas
            .Where(s => s.ApiSpecificationId == specId &&
                        s.SpecVersionId == sourceVersionId && !s.IsDeleted)
            .ToListAsync(ct);
        // An empty result gives an empty mapping, so every later schema lookup misses and leaves
        // schema references null.
        if (sourceSchemas.Count == 0) return mapping;

        // newSchemas is filled in the same order as sourceSchemas, so index i in both lists refers
        // to the same schema; the mapping loop below depends on that.
        var newSchemas = new List<Domain.Entities.Schema>();
        foreach (var s in sourceSchemas)
        {
            // JsonSchema and RefPath are carried over as stored text; only the spec, version and
            // creator are set afresh.
            var ns = Domain.Entities.Schema.Create(
                specId, s.Name, s.JsonSchema, s.Description, newVersionId, s.RefPath);
            ns.SetCreated(userId);
            newSchemas.Add(ns);
        }

        _dbContext.Schemas.AddRange(newSchemas);
        // One save for the whole batch assigns the new Ids, which must exist before the mapping is
        // read.
        await _dbContext.SaveChangesAsync(ct);

        // Pairs old and new Ids by position. For example, sources with Ids 10 and 11 saved as 57
        // and 58 give the mapping {10: 57, 11: 58}.
        for (int i = 0; i < sourceSchemas.Count; i++)
            mapping[sourceSchemas[i].Id] = newSchemas[i].Id;

        return mapping;
    }

    /// <summary>
    /// Copies Folders from the source version, returning old-to-new Id mapping.
    /// Assigns ParentFolderId level by level using the mapping.
    /// </summary>
    private async Task<Dictionary<long, long>> CopyFoldersAsync(
        long specId, long sourceVersionId, long newVersionId, long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();

        // Root folders sort first, then by SortOrder. The passes below filter by parent
        // themselves, so the copy's correctness does not depend on this order.
        var sourceFolders = await _dbContext.Folders
            .Where(f => f.ApiSpecificationId == specId &&
                        f.SpecVersionId == sourceVersionId && !f.IsDeleted)
            .OrderBy(f => f.ParentFolderId == null ? 0 : 1)
            .ThenBy(f => f.SortOrder)
            .ToListAsync(ct);

        if (sourceFolders.Count == 0)
            return mapping;

        // First pass: create root folders (no parent)
        var rootSources = sourceFolders.Where(f => !f.ParentFolderId.HasValue).ToList();
        var newFolders = new List<Folder>();
        foreach (var f in rootSources)
        {
            // Roots are created with a null parent. Their new Ids must be saved and mapped before
            // any child can point at them.
            var nf = Folder.Create(specId, f.Name, f.Icon, null, f.SortOrder, newVersionId);
            nf.SetCreated(userId);
            newFolders.Add(nf);
        }

        _dbContext.Folders.AddRange(newFolders);
        await _dbContext.SaveChangesAsync(ct);

        for (int i = 0; i < rootSources.Count; i++)
            mapping[rootSources[i].Id] = newFolders[i].Id;

        // Subsequent passes: create child folders (parent already mapped)
        var remaining = sourceFolders.Where(f => f.ParentFolderId.HasValue).ToList();
        // Caps the child passes at ten. Each pass handles one depth, so a folder more than ten
        // levels below a root is never copied.
        const int maxLevels = 10; // Safety cap

        for (int level = 0; level < maxLevels && remaining.Count > 0; level++)
        {
            // Selects every remaining folder whose parent already has a new Id. For example, with
            // root A (Id 1), B under A (Id 2) and C under B (Id 3): the root pass maps 1, pass 0
            // copies B, pass 1 copies C, and the loop then ends because remaining is empty.
            var levelSources = remaining.Where(f => mapping.ContainsKey(f.ParentFolderId!.Value)).ToList();
            // A pass with nothing to place ends the loop early. Folders whose parent was not
            // copied, such as one under a soft-deleted folder, stay in remaining and are not
            // copied.
            if (levelSources.Count == 0) break;

            newFolders = new List<Folder>();
            foreach (var f in levelSources)
            {
                var nf = Folder.Create(
                    specId, f.Name, f.Icon,
                    mapping[f.ParentFolderId!.Value],
                    f.SortOrder, newVersionId);
                nf.SetCreated(userId);
                newFolders.Add(nf);
            }

            _dbContext.Folders.AddRange(newFolders);
            // Saving once per level gives this level's folders their Ids before the next level
            // maps its parents to them.
            await _dbContext.SaveChangesAsync(ct);

            for (int i = 0; i < levelSources.Count; i++)
                mapping[levelSources[i].Id] = newFolders[i].Id;

            // Remove mapped items from remaining list for next pass
            remaining.RemoveAll(f => levelSources.Contains(f));
        }

        return mapping;
    }

    /// <summary>
    /// Copies Endpoints from source version to new version, preserving FolderId references.
    /// Child entities (parameters, responses, request bodies) are copied separately
    /// by CopyEndpointChildrenAsync.
    /// </summary>
    private async Task<Dictionary<long, long>> CopyEndpointsAsync(
        long specId, long sourceVersionId, long newVersionId,
        Dictionary<long, long> folderIdMapping, long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();

        var sourceEndpoints = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == specId &&
                        e.SpecVersionId == sourceVersionId && !e.IsDeleted)
            .OrderBy(e => e.SortOrder)
            .ToListAsync(ct);

        if (sourceEndpoints.Count == 0)
            return mapping;

        var newEndpoints = new List<Endpoint>();
        foreach (var e in sourceEndpoints)
        {
            long? newFolderId = null;
            // An endpoint that had no folder, or whose folder was not copied, ends up with no
            // folder in the new version.
            if (e.FolderId.HasValue &&
                folderIdMapping.TryGetValue(e.FolderId.Value, out long mapped))
            {
                newFolderId = mapped;
            }

            // Create takes only the basic fields. Update then sets Tags, IsDeprecated and
            // InternalNotes, which Create has no parameters for.
            var ne = Endpoint.Create(
                specId, e.Path, e.Method, e.Summary,
                e.Description, e.OperationId, newVersionId);
            ne.Update(e.Path, e.Method, e.Summary, e.Description,
                e.OperationId, e.Tags, e.IsDeprecated, e.InternalNotes);
            ne.UpdateSortOrder(e.SortOrder);
            if (newFolderId.HasValue)
                ne.MoveToFolder(newFolderId.Value);

            ne.SetCreated(userId);
            newEndpoints.Add(ne);
        }

        _dbContext.Endpoints.AddRange(newEndpoints);
        await _dbContext.SaveChangesAsync(ct);

        // Uses the same positional pairing as CopySchemasAsync.
        for (int i = 0; i < sourceEndpoints.Count; i++)
            mapping[sourceEndpoints[i].Id] = newEndpoints[i].Id;

        return mapping;
    }

    /// <summary>
    /// Copies per-endpoint children (parameters, responses, request bodies),
    /// including schema reference relinking via old-to-new Id mappings.
    /// </summary>
    private async Task CopyEndpointChildrenAsync(
        Dictionary<long, long> endpointIdMapping,
        Dictionary<long, long> schemaIdMapping,
        Dictionary<long, long> paramComponentMapping,
        Dictionary<long, long> responseComponentMapping,
        Dictionary<long, long> requestBodyComponentMapping,
        long userId, CancellationToken ct)
    {
        // With no endpoints copied, there are no children to copy.
        if (endpointIdMapping.Count == 0)
            return;

        // Passed to Contains, which EF Core translates to an IN list. Children are selected
        // through their source endpoint Ids, not through a version column.
        var sourceEndpointIds = endpointIdMapping.Keys.ToList();

        // ---- Parameters ----
        var sourceParams = await _dbContext.EndpointParameters
            .Where(p => sourceEndpointIds.Contains(p.EndpointId) && !p.IsDeleted)
            .ToListAsync(ct);

        foreach (var p in sourceParams)
        {
            // The indexer cannot miss, because the query only returns rows whose EndpointId is one
            // of the mapping's keys.
            var newEndpointId = endpointIdMapping[p.EndpointId];
            // A schema Id with no copy, such as one for a soft-deleted schema, becomes null rather
            // than pointing at the source version's schema.
            long? newSchemaId = null;
            if (p.SchemaId.HasValue &&
                schemaIdMapping.TryGetValue(p.SchemaId.Value, out long mappedSchemaId))
            {
                newSchemaId = mappedSchemaId;
            }

            // Update then sets SchemaFormat, Example, DefaultValue and IsDeprecated from the
            // source, since Create is not given them.
            var np = EndpointParameter.Create(
                newEndpointId, p.Name, p.In, p.SchemaType, p.Required,
                p.Description, newSchemaId, null, null, null, p.SchemaJson);
            np.Update(p.Name, p.In, p.SchemaType, p.Required,
                p.Description, p.SchemaFormat, p.Example, p.DefaultValue,
                p.IsDeprecated, newSchemaId);
            // The component link is made only when the source component was copied; otherwise
            // LinkParameterComponent is not called.
            if (p.ParameterComponentId.HasValue &&
                paramComponentMapping.TryGetValue(p.ParameterComponentId.Value, out long mappedParamComponentId))
            {
                np.LinkParameterComponent(mappedParamComponentId);
            }
            np.UpdateSortOrder(p.SortOrder);
            np.SetCreated(userId);
            // Rows are only added here. A single save at the end writes parameters, responses and
            // request bodies together, because nothing later needs their new Ids.
            _dbContext.EndpointParameters.Add(np);
        }

        // ---- Responses ----
        var sourceResponses = await _dbContext.EndpointResponses
            .Where(r => sourceEndpointIds.Contains(r.EndpointId) && !r.IsDeleted)
            .ToListAsync(ct);

        foreach (var r in sourceResponses)
        {
            var newEndpointId = endpointIdMapping[r.EndpointId];
            long? newSchemaId = null;
            if (r.SchemaId.HasValue &&
                schemaIdMapping.TryGetValue(r.SchemaId.Value, out long mappedSchemaId))
            {
                newSchemaId = mappedSchemaId;
            }

            var nr = EndpointResponse.Create(
                newEndpointId, r.StatusCode, r.Description,
                r.ContentType, r.SchemaJson, newSchemaId);
            // Update adds Example and Headers, which Create does not take.
            nr.Update(r.StatusCode, r.Description, r.ContentType,
                r.SchemaJson, r.Example, r.Headers, newSchemaId);
            if (r.ResponseComponentId.HasValue &&
                responseComponentMapping.TryGetValue(r.ResponseComponentId.Value, out long mappedRespComponentId))
            {
                nr.LinkResponseComponent(mappedRespComponentId);
            }
            nr.SetCreated(userId);
            _dbContext.EndpointResponses.Add(nr);
        }

        // ---- Request Bodies ----
        var sourceRequestBodies = await _dbContext.EndpointRequestBodies
            .Where(rb => sourceEndpointIds.Contains(rb.EndpointId) && !rb.IsDeleted)
            .ToListAsync(ct);

        foreach (var rb in sourceRequestBodies)
        {
            var newEndpointId = endpointIdMapping[rb.EndpointId];
            long? newSchemaId = null;
            if (rb.SchemaId.HasValue &&
                schemaIdMapping.TryGetValue(rb.SchemaId.Value, out long mappedSchemaId))
            {
                newSchemaId = mappedSchemaId;
            }

            var nrb = EndpointRequestBody.Create(
                newEndpointId, rb.ContentType, rb.Required, rb.Description,
                rb.SchemaJson, newSchemaId);
            // Update adds Example, which Create does not take.
            nrb.Update(rb.ContentType, rb.Required, rb.Description,
                rb.SchemaJson, rb.Example, newSchemaId);
            if (rb.RequestBodyComponentId.HasValue &&
                requestBodyComponentMapping.TryGetValue(rb.RequestBodyComponentId.Value, out long mappedRbComponentId))
            {
                nrb.LinkRequestBodyComponent(mappedRbComponentId);
            }
            nrb.SetCreated(userId);
            _dbContext.EndpointRequestBodies.Add(nrb);
        }

        // This single save persists all three kinds of child rows within the handler's
        // transaction.
        await _dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Copies EndpointTag definitions from the source version to the new version.
    /// </summary>
    private async Task CopyEndpointTagsAsync(
        long specId, long sourceVersionId, long newVersionId,
        long userId, CancellationToken ct)
    {
        // The tags are read in Order sequence, and SetOrder copies the value itself, so the stored
        // order does not depend on the order in which rows are inserted.
        var sourceTags = await _dbContext.EndpointTags
            .Where(t => t.ApiSpecificationId == specId &&
                        t.SpecVersionId == sourceVersionId && !t.IsDeleted)
            .OrderBy(t => t.Order)
            .ToListAsync(ct);

        if (sourceTags.Count == 0)
            return;

        foreach (var t in sourceTags)
        {
            var tag = EndpointTag.Create(specId, t.Name, t.Description, t.Icon, newVersionId);
            tag.SetOrder(t.Order);
            tag.SetCreated(userId);
            _dbContext.EndpointTags.Add(tag);
        }

        await _dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Copies ParameterComponent entities from a source version to a new version.
    /// Returns a mapping of old component Id → new component Id.
    /// </summary>
    private async Task<Dictionary<long, long>> CopyParameterComponentsAsync(
        long specId, long sourceVersionId, long newVersionId,
        Dictionary<long, long> schemaIdMapping,
        long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();

        var sources = await _dbContext.ParameterComponents
            .Where(p => p.ApiSpecificationId == specId &&
                        p.SpecVersionId == sourceVersionId && !p.IsDeleted)
            .ToListAsync(ct);

        if (sources.Count == 0)
            return mapping;

        var newComponents = new List<Domain.Entities.ParameterComponent>();
        foreach (var s in sources)
        {
            long? newSchemaId = null;
            // When the referenced schema was not copied, the new component gets no schema
            // reference.
            if (s.SchemaId.HasValue && schemaIdMapping.TryGetValue(s.SchemaId.Value, out long mappedSchemaId))
                newSchemaId = mappedSchemaId;

            // RefPath is copied unchanged, not rewritten for the new version.
            var nc = Domain.Entities.ParameterComponent.Create(
                specId, s.Name, s.In, s.SchemaType,
                s.Required, s.Description, s.SchemaFormat,
                newSchemaId, s.Example, s.DefaultValue,
                s.IsDeprecated, newVersionId, s.RefPath);
            nc.SetCreated(userId);
            newComponents.Add(nc);
        }

        _dbContext.ParameterComponents.AddRange(newComponents);
        await _dbContext.SaveChangesAsync(ct);

        // Pairs Ids by position as in CopySchemasAsync; CopyEndpointChildrenAsync uses this
        // mapping to relink endpoint parameters.
        for (int i = 0; i < sources.Count; i++)
            mapping[sources[i].Id] = newComponents[i].Id;

        return mapping;
    }

    /// <summary>
    /// Copies ResponseComponent entities from a source version to a new version.
    /// Returns a mapping of old component Id → new component Id.
    /// </summary>
    private async Task<Dictionary<long, long>> CopyResponseComponentsAsync(
        long specId, long sourceVersionId, long newVersionId,
        Dictionary<long, long> schemaIdMapping,
        long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();

        var sources = await _dbContext.ResponseComponents
            .Where(r => r.ApiSpecificationId == specId &&
                        r.SpecVersionId == sourceVersionId && !r.IsDeleted)
            .ToListAsync(ct);

        if (sources.Count == 0)
            return mapping;

        var newComponents = new List<Domain.Entities.ResponseComponent>();
        foreach (var s in sources)
        {
            long? newSchemaId = null;
            // When the referenced schema was not copied, the new component gets no schema
            // reference.
            if (s.SchemaId.HasValue && schemaIdMapping.TryGetValue(s.SchemaId.Value, out long mappedSchemaId))
                newSchemaId = mappedSchemaId;

            var nc = Domain.Entities.ResponseComponent.Create(
                specId, s.Name, s.Description, s.ContentType,
                newSchemaId, s.SchemaJson, s.Headers, s.Example,
                newVersionId, s.RefPath, s.IsDeprecated);
            nc.SetCreated(userId);
            newComponents.Add(nc);
        }

        _dbContext.ResponseComponents.AddRange(newComponents);
        await _dbContext.SaveChangesAsync(ct);

        // Pairs Ids by position; the result relinks endpoint responses in
        // CopyEndpointChildrenAsync.
        for (int i = 0; i < sources.Count; i++)
            mapping[sources[i].Id] = newComponents[i].Id;

        return mapping;
    }

    /// <summary>
    /// Copies RequestBodyComponent entities from a source version to a new version.
    /// Returns a mapping of old component Id → new component Id.
    /// </summary>
    private async Task<Dictionary<long, long>> CopyRequestBodyComponentsAsync(
        long specId, long sourceVersionId, long newVersionId,
        Dictionary<long, long> schemaIdMapping,
        long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();

        var sources = await _dbContext.RequestBodyComponents
            .Where(rb => rb.ApiSpecificationId == specId &&
                         rb.SpecVersionId == sourceVersionId && !rb.IsDeleted)
            .ToListAsync(ct);

        if (sources.Count == 0)
            return mapping;

        var newComponents = new List<Domain.Entities.RequestBodyComponent>();
        foreach (var s in sources)
        {
            long? newSchemaId = null;
            // When the referenced schema was not copied, the new component gets no schema
            // reference.
            if (s.SchemaId.HasValue && schemaIdMapping.TryGetValue(s.SchemaId.Value, out long mappedSchemaId))
                newSchemaId = mappedSchemaId;

            var nc = Domain.Entities.RequestBodyComponent.Create(
                specId, s.Name, s.Required, s.Description, s.ContentType,
                newSchemaId, s.SchemaJson, s.Example,
                newVersionId, s.RefPath, s.IsDeprecated);
            nc.SetCreated(userId);
            newComponents.Add(nc);
        }

        _dbContext.RequestBodyComponents.AddRange(newComponents);
        await _dbContext.SaveChangesAsync(ct);

        // Pairs Ids by position; the result relinks endpoint request bodies in
        // CopyEndpointChildrenAsync.
        for (int i = 0; i < sources.Count; i++)
            mapping[sources[i].Id] = newComponents[i].Id;

        return mapping;
    }

    /// <summary>
    /// Copies SecuritySchemeComponent entities from a source version to a new version.
    /// Returns a mapping of old component Id → new component Id.
    /// </summary>
    private async Task<Dictionary<long, long>> CopySecuritySchemeComponentsAsync(
        long specId, long sourceVersionId, long newVersionId,
        long userId, CancellationToken ct)
    {
        var mapping = new Dictionary<long, long>();

        var sources = await _dbContext.SecuritySchemeComponents
            .Where(s => s.ApiSpecificationId == specId &&
                        s.SpecVersionId == sourceVersionId && !s.IsDeleted)
            .ToListAsync(ct);

        if (sources.Count == 0)
            return mapping;

        var newComponents = new List<Domain.Entities.SecuritySchemeComponent>();
        foreach (var s in sources)
        {
            // Security schemes reference no schemas, so this step takes no mapping. It only has to
            // run before CopyEndpointSecuritySchemesAsync.
            var nc = Domain.Entities.SecuritySchemeComponent.Create(
                specId, s.Name,
                s.Type, s.Description, s.Scheme, s.BearerFormat,
                s.ApiKeyName, s.ApiKeyLocation, s.OpenIdConnectUrl,
                s.FlowsJson,
                newVersionId, s.RefPath);
            nc.SetCreated(userId);
            newComponents.Add(nc);
        }

        _dbContext.SecuritySchemeComponents.AddRange(newComponents);
        await _dbContext.SaveChangesAsync(ct);

        // Feeds CopyEndpointSecuritySchemesAsync, which skips any assignment whose scheme has no
        // entry here.
        for (int i = 0; i < sources.Count; i++)
            mapping[sources[i].Id] = newComponents[i].Id;

        return mapping;
    }

    /// <summary>
    /// Copies EndpointSecurityScheme references from source version endpoints
    /// to the new version, relinking security scheme component IDs via the mapping.
    /// </summary>
    private async Task CopyEndpointSecuritySchemesAsync(
        Dictionary<long, long> endpointIdMapping,
        Dictionary<long, long> securitySchemeIdMapping,
        long userId, CancellationToken ct)
    {
        // Every assignment needs both a copied endpoint and a copied scheme, so either mapping
        // being empty means nothing can be copied.
        if (endpointIdMapping.Count == 0 || securitySchemeIdMapping.Count == 0)
            return;

        var sourceEndpointIds = endpointIdMapping.Keys.ToList();

        var sourceAssignments = await _dbContext.EndpointSecuritySchemes
            .Where(es => sourceEndpointIds.Contains(es.EndpointId) && !es.IsDeleted)
            .ToListAsync(ct);

        if (sourceAssignments.Count == 0)
            return;

        foreach (var es in sourceAssignments)
        {
            // Assignments that point at a scheme that was not copied are dropped. The endpoint
            // lookup always succeeds, because the query was limited to the mapping's keys.
            if (endpointIdMapping.TryGetValue(es.EndpointId, out long newEndpointId) &&
                securitySchemeIdMapping.TryGetValue(es.SecuritySchemeComponentId, out long newSchemeId))
            {
                var nes = Domain.Entities.EndpointSecurityScheme.Create(
                    newEndpointId, newSchemeId, es.Scopes, es.SortOrder);
                nes.SetCreated(userId);
                _dbContext.EndpointSecuritySchemes.Add(nes);
            }
        }

        // Also reached when every assignment was skipped, in which case the save has nothing to
        // write.
        await _dbContext.SaveChangesAsync(ct);
    }
}
