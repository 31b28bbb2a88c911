/*
 * Merges auto-mergeable branch edits into the main copy of a spec, then soft-deletes the branch's
 * own rows. ApplyBranchChangesAsync filters the changes and dispatches each one by entity type to
 * a per-type handler. For Added, Modified and Removed, each handler reads branch-scoped rows by
 * turning off the query filter named "Branch", then creates, updates or deletes the matching main
 * row. All handlers share one DbContext, and apart from the endpoint-creation path they leave
 * their edits tracked but unsaved, so a later SaveChangesAsync on that context persists them.
 * CleanupBranchEntitiesAsync is meant to run after the merge has been applied.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class MergeExecutor
{
    /// <summary>
    /// One context is shared by every handler, so entities added or changed by earlier changes are
    /// still tracked when later ones run, and any SaveChangesAsync flushes all of them together.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;

    public MergeExecutor(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Processes the changes in list order and returns one audit entry per endpoint or schema
    /// change that was applied. Folder changes are applied but never audited. A change whose entity
    /// cannot be found adds no entry, so an empty list means nothing auditable was merged.
    /// </summary>
    public async Task<List<MergedEntityAudit>> ApplyBranchChangesAsync(
        long branchId,
        long specVersionId,
        long specId,
        List<AutoMergeableChange> autoMergeableChanges,
        long userId,
        CancellationToken ct)
    {
        // Only changes marked "branch" are applied; any other Source value is dropped here.
        var branchChanges = autoMergeableChanges.Where(c => c.Source == "branch").ToList();
        var audits = new List<MergedEntityAudit>();

        foreach (var change in branchChanges)
        {
            // EntityType values other than "endpoint", "schema" and "folder" fall through the
            // switch and are silently skipped.
            switch (change.EntityType)
            {
                case "endpoint":
                {
                    var audit = await ApplyEndpointChangeAsync(change, branchId, specVersionId, specId, userId, ct);
                    if (audit != null) audits.Add(audit);
                    break;
                }
                case "schema":
                {
                    var audit = await ApplySchemaChangeAsync(change, branchId, specVersionId, specId, userId, ct);
                    if (audit != null) audits.Add(audit);
                    break;
                }
                // The folder handler returns no audit, so folder merges leave no trace in the
                // returned list.
                case "folder":
                    await ApplyFolderChangeAsync(change, branchId, specVersionId, specId, userId, ct);
                    break;
            }
        }

        return audits;
    }

    /// <summary>
    /// After a successful merge, soft-delete all entities that belong to the merged branch.
    /// </summary>
    public async Task CleanupBranchEntitiesAsync(
        long branchId,
        long userId,
        CancellationToken ct)
    {
        // One timestamp is taken up front so every soft-deleted row across all seven tables gets
        // the same DeletedAt and ModifiedAt.
        var now = DateTime.UtcNow;

        // ExecuteUpdateAsync runs each UPDATE straight against the database and bypasses the
        // change tracker, so these rows are written immediately without a SaveChangesAsync call.
        // The order runs from endpoints and schemas down to endpoint child tables, and each
        // statement only touches rows not yet deleted.
        try
        {
            // Soft-delete all Endpoints in the branch
            await _dbContext.Endpoints
                .IgnoreQueryFilters(["Branch"])
                .Where(e => e.BranchId == branchId && !e.IsDeleted)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.IsDeleted, true)
                    .SetProperty(e => e.DeletedAt, now)
                    .SetProperty(e => e.DeletedBy, userId)
                    .SetProperty(e => e.ModifiedAt, now), ct);

            // Soft-delete all Schemas in the branch
            await _dbContext.Schemas
                .IgnoreQueryFilters(["Branch"])
                .Where(s => s.BranchId == branchId && !s.IsDeleted)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(s => s.IsDeleted, true)
                    .SetProperty(s => s.DeletedAt, now)
                    .SetProperty(s => s.DeletedBy, userId)
                    .SetProperty(s => s.ModifiedAt, now), ct);

            // Soft-delete all Folders in the branch
            await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.BranchId == branchId && !f.IsDeleted)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(f => f.IsDeleted, true)
                    .SetProperty(f => f.DeletedAt, now)
                    .SetProperty(f => f.DeletedBy, userId)
                    .SetProperty(f => f.ModifiedAt, now), ct);

            // Soft-delete all EndpointParameters in the branch
            await _dbContext.EndpointParameters
                .IgnoreQueryFilters(["Branch"])
                .Where(p => p.BranchId == branchId && !p.IsDeleted)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(p => p.IsDeleted, true)
                    .SetProperty(p => p.DeletedAt, now)
                    .SetProperty(p => p.DeletedBy, userId)
                    .SetProperty(p => p.ModifiedAt, now), ct);

            // Soft-delete all EndpointResponses in the branch
            await _dbContext.EndpointResponses
                .IgnoreQueryFilters(["Branch"])
                .Where(r => r.BranchId == branchId && !r.IsDeleted)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(r => r.IsDeleted, true)
                    .SetProperty(r => r.DeletedAt, now)
                    .SetProperty(r => r.DeletedBy, userId)
                    .SetProperty(r => r.ModifiedAt, now), ct);

            // Soft-delete all EndpointRequestBodies in the branch
            await _dbContext.EndpointRequestBodies
                .IgnoreQueryFilters(["Branch"])
                .Where(rb => rb.BranchId == branchId && !rb.IsDeleted)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(rb => rb.IsDeleted, true)
                    .SetProperty(rb => rb.DeletedAt, now)
                    .SetProperty(rb => rb.DeletedBy, userId)
                    .SetProperty(rb => rb.ModifiedAt, now), ct);

            // Soft-delete all EndpointSecuritySchemes in the branch
            await _dbContext.EndpointSecuritySchemes
                .IgnoreQueryFilters(["Branch"])
                .Where(es => es.BranchId == branchId && !es.IsDeleted)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(es => es.IsDeleted, true)
                    .SetProperty(es => es.DeletedAt, now)
                    .SetProperty(es => es.DeletedBy, userId)
                    .SetProperty(es => es.ModifiedAt, now), ct);
        }
        catch (InvalidOperationException)
        {
            // Fall back to loading and soft-deleting tracked entities
            var endpoints = await _dbContext.Endpoints
                .IgnoreQueryFilters(["Branch"])
                .Where(e => e.BranchId == branchId && !e.IsDeleted)
                .ToListAsync(ct);
            // Only an InvalidOperationException leads here. If it is thrown partway through the
            // try, earlier tables are already updated in the database, and the !IsDeleted filters
            // skip those rows. For example, if schemas were done and folders failed, only folders
            // and the child tables are loaded again. These Delete calls only change tracked
            // entities, so nothing is persisted until a later SaveChangesAsync, and the timestamps
            // come from Delete rather than from the shared one above.
            foreach (var e in endpoints) e.Delete(userId);

            var schemas = await _dbContext.Schemas
                .IgnoreQueryFilters(["Branch"])
                .Where(s => s.BranchId == branchId && !s.IsDeleted)
                .ToListAsync(ct);
            foreach (var s in schemas) s.Delete(userId);

            var folders = await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.BranchId == branchId && !f.IsDeleted)
                .ToListAsync(ct);
            foreach (var f in folders) f.Delete(userId);

            var params_ = await _dbContext.EndpointParameters
                .IgnoreQueryFilters(["Branch"])
                .Where(p => p.BranchId == branchId && !p.IsDeleted)
                .ToListAsync(ct);
            foreach (var p in params_) p.Delete(userId);

            var responses_ = await _dbContext.EndpointResponses
                .IgnoreQueryFilters(["Branch"])
                .Where(r => r.BranchId == branchId && !r.IsDeleted)
                .ToListAsync(ct);
            foreach (var r in responses_) r.Delete(userId);

            var requestBodies = await _dbContext.EndpointRequestBodies
                .IgnoreQueryFilters(["Branch"])
                .Where(rb => rb.BranchId == branchId && !rb.IsDeleted)
                .ToListAsync(ct);
            foreach (var rb in requestBodies) rb.Delete(userId);

            var securitySchemes = await _dbContext.EndpointSecuritySchemes
                .IgnoreQueryFilters(["Branch"])
                .Where(es => es.BranchId == branchId && !es.IsDeleted)
                .ToListAsync(ct);
            foreach (var ss in securitySchemes) ss.Delete(userId);
        }
    }

    /// <summary>
    /// Returns null when the branch or main entity cannot be found, when a modified branch endpoint
    /// has no SourceEntityId, or when the change type is not handled. The caller treats null as
    /// "nothing applied".
    /// </summary>
    private async Task<MergedEntityAudit?> ApplyEndpointChangeAsync(
        AutoMergeableChange change,
        long branchId,
        long specVersionId,
        long specId,
        long userId,
        CancellationToken ct)
    {
        switch (change.ChangeType)
        {
            case DiffChangeType.Added:
            {
                // AsSplitQuery loads the four included collections with separate queries rather
                // than one wide join. The branch filter is disabled so the branch-owned row and
                // its children are visible.
                var branchEndpoint = await _dbContext.Endpoints
                    .AsSplitQuery()
                    .Include(e => e.Parameters)
                    .Include(e => e.Responses)
                    .Include(e => e.RequestBody)
                    .Include(e => e.SecuritySchemes)
                    .IgnoreQueryFilters(["Branch"])
                    .FirstOrDefaultAsync(e => e.PublicId == change.EntityPublicId
                        && e.BranchId == branchId
                        && !e.IsDeleted, ct);

                // The lookup requires both the PublicId and this branch's id, so an endpoint from
                // another branch is never copied.
                if (branchEndpoint == null) return null;

                // The copy is built from the branch row's fields but gets specId and
                // specVersionId. This makes it a new main entity with its own PublicId rather than
                // a moved branch row.
                var mainEndpoint = Domain.Entities.Endpoint.Create(
                    specId,
                    branchEndpoint.Path,
                    branchEndpoint.Method,
                    branchEndpoint.Summary,
                    branchEndpoint.Description,
                    branchEndpoint.OperationId,
                    specVersionId);

                mainEndpoint.SetCreated(userId);
                _dbContext.Endpoints.Add(mainEndpoint);
                // Saved right away so that mainEndpoint.Id is set before the child rows below use
                // it as their parent id. Any other pending edits on the context are flushed by
                // this same call.
                await _dbContext.SaveChangesAsync(ct);

                // Copy parameters
                foreach (var bp in branchEndpoint.Parameters.Where(p => !p.IsDeleted))
                {
                    // Soft-deleted branch parameters are skipped; each remaining one is recreated
                    // under the new main endpoint with the same field values. These children stay
                    // unsaved until a later SaveChangesAsync.
                    var param = EndpointParameter.Create(
                        mainEndpoint.Id,
                        bp.Name,
                        bp.In,
                        bp.SchemaType,
                        bp.Required,
                        bp.Description,
                        bp.SchemaId,
                        bp.SchemaFormat,
                        bp.Example,
                        bp.DefaultValue,
                        bp.SchemaJson);
                    param.SetCreated(userId);
                    _dbContext.EndpointParameters.Add(param);
                }

                // Copy responses
                foreach (var br in branchEndpoint.Responses.Where(r => !r.IsDeleted))
                {
                    var response = EndpointResponse.Create(
                        mainEndpoint.Id,
                        br.StatusCode,
                        br.Description,
                        br.ContentType,
                        br.SchemaJson,
                        br.SchemaId);
                    response.SetCreated(userId);
                    _dbContext.EndpointResponses.Add(response);
                }

                // Copy request body
                if (branchEndpoint.RequestBody != null && !branchEndpoint.RequestBody.IsDeleted)
                {
                    // Only one request body is copied, and only if the branch endpoint has one
                    // that is not deleted.
                    var body = EndpointRequestBody.Create(
                        mainEndpoint.Id,
                        branchEndpoint.RequestBody.ContentType,
                        branchEndpoint.RequestBody.Required,
                        branchEndpoint.RequestBody.Description,
                        branchEndpoint.RequestBody.SchemaJson,
                        branchEndpoint.RequestBody.SchemaId);
                    body.SetCreated(userId);
                    _dbContext.EndpointRequestBodies.Add(body);
                }

                // Copy security schemes
                foreach (var bs in branchEndpoint.SecuritySchemes.Where(s => !s.IsDeleted))
                {
                    // Security schemes keep the same SecuritySchemeComponentId, scopes and
                    // SortOrder, so the main endpoint points at the same components as the branch
                    // copy.
                    var scheme = EndpointSecurityScheme.Create(
                        mainEndpoint.Id,
                        bs.SecuritySchemeComponentId,
                        bs.Scopes,
                        bs.SortOrder);
                    scheme.SetCreated(userId);
                    _dbContext.EndpointSecuritySchemes.Add(scheme);
                }

                // The audit records the new main endpoint's PublicId, not the branch endpoint's,
                // together with its method and path.
                return new MergedEntityAudit("Endpoint", mainEndpoint.PublicId, "created", mainEndpoint.Method.ToString(), mainEndpoint.Path, null);
            }

            case DiffChangeType.Modified:
            {
                // Children are not loaded here; only the endpoint's own fields are copied in this
                // case.
                var branchEndpoint = await _dbContext.Endpoints
                    .IgnoreQueryFilters(["Branch"])
                    .FirstOrDefaultAsync(e => e.PublicId == change.EntityPublicId
                        && e.BranchId == branchId
                        && !e.IsDeleted, ct);

                // SourceEntityId links a branch row to the main row it came from. Without it there
                // is no main row to update, so the change is skipped.
                if (branchEndpoint == null || !branchEndpoint.SourceEntityId.HasValue)
                    return null;

                // This query keeps the default filters, so it resolves to a non-deleted
                // main-visible endpoint with that Id.
                var mainEndpoint = await _dbContext.Endpoints
                    .FirstOrDefaultAsync(e => e.Id == branchEndpoint.SourceEntityId && !e.IsDeleted, ct);

                if (mainEndpoint == null) return null;

                // The values are copied field by field from the branch endpoint, with the sixth
                // argument passed as null. The tracked entity is changed in memory only.
                mainEndpoint.Update(
                    branchEndpoint.Path,
                    branchEndpoint.Method,
                    branchEndpoint.Summary,
                    branchEndpoint.Description,
                    branchEndpoint.OperationId,
                    null,
                    branchEndpoint.IsDeprecated,
                    branchEndpoint.InternalNotes);

                // Neither Update nor SetModified is saved here; the change persists on the next
                // SaveChangesAsync on this context.
                mainEndpoint.SetModified(userId);

                return new MergedEntityAudit("Endpoint", mainEndpoint.PublicId, "updated", mainEndpoint.Method.ToString(), mainEndpoint.Path, null);
            }

            case DiffChangeType.Removed:
            {
                // Unlike Added and Modified, the lookup uses PublicId only, under the default
                // query filters, and does not disable the "Branch" filter.
                var existing = await _dbContext.Endpoints
                    .FirstOrDefaultAsync(e => e.PublicId == change.EntityPublicId
                        && !e.IsDeleted, ct);
                if (existing == null) return null;
                // If no non-deleted match exists, for example because it was already removed, the
                // case returns null and adds no audit.
                existing.Delete(userId);
                return new MergedEntityAudit("Endpoint", existing.PublicId, "deleted", existing.Method.ToString(), existing.Path, null);
            }

            // Change types other than Added, Modified and Removed produce no audit.
            default:
                return null;
        }
    }

    /// <summary>
    /// Follows the same rules as the endpoint handler. Audits carry the schema name instead of
    /// method and path.
    /// </summary>
    private async Task<MergedEntityAudit?> ApplySchemaChangeAsync(
        AutoMergeableChange change,
        long branchId,
        long specVersionId,
        long specId,
        long userId,
        CancellationToken ct)
    {
        switch (change.ChangeType)
        {
            case DiffChangeType.Added:
            {
                // Look up the branch schema by PublicId and clone it into main
                var branchSchema = await _dbContext.Schemas
                    .IgnoreQueryFilters(["Branch"])
                    .FirstOrDefaultAsync(s => s.PublicId == change.EntityPublicId
                        && s.BranchId == branchId
                        && !s.IsDeleted, ct);

                if (branchSchema == null) return null;

                // No child rows reference the new schema's Id here, so unlike endpoints it is only
                // added to the context and not saved at once.
                var mainSchema = Schema.Create(
                    specId,
                    branchSchema.Name,
                    branchSchema.JsonSchema,
                    branchSchema.Description,
                    specVersionId,
                    branchSchema.RefPath);

                mainSchema.SetCreated(userId);
                _dbContext.Schemas.Add(mainSchema);
                // The audit is created before saving. The PublicId it reports is whatever the
                // entity holds after Schema.Create.
                return new MergedEntityAudit("Schema", mainSchema.PublicId, "created", null, null, mainSchema.Name);
            }

            case DiffChangeType.Modified:
            {
                var branchSchema = await _dbContext.Schemas
                    .IgnoreQueryFilters(["Branch"])
                    .FirstOrDefaultAsync(s => s.PublicId == change.EntityPublicId
                        && s.BranchId == branchId
                        && !s.IsDeleted, ct);

                if (branchSchema == null || !branchSchema.SourceEntityId.HasValue)
                    return null;

                // As with endpoints, SourceEntityId is matched against the main row's Id under the
                // default filters.
                var mainSchema = await _dbContext.Schemas
                    .FirstOrDefaultAsync(s => s.Id == branchSchema.SourceEntityId && !s.IsDeleted, ct);

                if (mainSchema == null) return null;

                // Name, JsonSchema, Description and RefPath are copied from the branch row onto
                // the tracked main schema.
                mainSchema.Update(
                    branchSchema.Name,
                    branchSchema.JsonSchema,
                    branchSchema.Description,
                    branchSchema.RefPath);
                mainSchema.SetModified(userId);
                return new MergedEntityAudit("Schema", mainSchema.PublicId, "updated", null, null, mainSchema.Name);
            }

            case DiffChangeType.Removed:
            {
                // Matches by PublicId alone under the default filters. A missing or
                // already-deleted schema returns null.
                var existing = await _dbContext.Schemas
                    .FirstOrDefaultAsync(s => s.PublicId == change.EntityPublicId
                        && !s.IsDeleted, ct);
                if (existing == null) return null;
                existing.Delete(userId);
                return new MergedEntityAudit("Schema", existing.PublicId, "deleted", null, null, existing.Name);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Same lookup pattern as the other handlers, but it returns nothing. Any failure to find a row
    /// just ends the method without effect.
    /// </summary>
    private async Task ApplyFolderChangeAsync(
        AutoMergeableChange change,
        long branchId,
        long specVersionId,
        long specId,
        long userId,
        CancellationToken ct)
    {
        switch (change.ChangeType)
        {
            case DiffChangeType.Added:
            {
                var branchFolder = await _dbContext.Folders
                    .IgnoreQueryFilters(["Branch"])
                    .FirstOrDefaultAsync(f => f.PublicId == change.EntityPublicId
                        && f.BranchId == branchId
                        && !f.IsDeleted, ct);

                if (branchFolder == null) return;

                // Name, Icon and SortOrder are copied. The fourth argument is passed as null, and
                // the new folder is tied to specId and specVersionId.
                var mainFolder = Domain.Entities.Folder.Create(
                    specId,
                    branchFolder.Name,
                    branchFolder.Icon,
                    null,
                    branchFolder.SortOrder,
                    specVersionId);

                mainFolder.SetCreated(userId);
                _dbContext.Folders.Add(mainFolder);
                break;
            }

            case DiffChangeType.Modified:
            {
                var branchFolder = await _dbContext.Folders
                    .IgnoreQueryFilters(["Branch"])
                    .FirstOrDefaultAsync(f => f.PublicId == change.EntityPublicId
                        && f.BranchId == branchId
                        && !f.IsDeleted, ct);

                if (branchFolder == null || !branchFolder.SourceEntityId.HasValue)
                    return;

                // The main folder is found through the branch row's SourceEntityId. A missing or
                // deleted main folder ends the method.
                var mainFolder = await _dbContext.Folders
                    .FirstOrDefaultAsync(f => f.Id == branchFolder.SourceEntityId && !f.IsDeleted, ct);

                if (mainFolder == null) return;

                // Only Name and Icon are applied on modify. SortOrder is copied on add but not
                // updated here.
                mainFolder.Update(branchFolder.Name, branchFolder.Icon);
                mainFolder.SetModified(userId);
                break;
            }

            case DiffChangeType.Removed:
            {
                // Matches by PublicId alone under the default filters, like the other Removed
                // cases.
                var existing = await _dbContext.Folders
                    .FirstOrDefaultAsync(f => f.PublicId == change.EntityPublicId
                        && !f.IsDeleted, ct);
                // The null-conditional call makes a missing folder a no-op, matching the null
                // returns of the other handlers.
                existing?.Delete(userId);
                break;
            }
        }
    }
}
