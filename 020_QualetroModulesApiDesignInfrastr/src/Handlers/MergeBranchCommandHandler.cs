/*
 * Merges a branch's endpoints, schemas and folders back into the draft spec version the branch was
 * made from. Handle first resolves the project, spec, branch and version and checks their states.
 * It then loads three sides for each entity kind: the snapshot ID sets, the main version rows and
 * the branch rows. ThreeWayDiffService compares them, and any conflict stops the merge before
 * anything is written. Otherwise MergeExecutor applies the auto-mergeable changes, the branch is
 * marked merged and its rows are cleaned up in one transaction; audit entries and an integration
 * event follow only after the commit.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.MergeBranch;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Domain.MergeEngine;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles MergeBranchCommand; all database reads and writes go through ApiDesignDbContext except
/// the project lookup.
/// </summary>
public class MergeBranchCommandHandler : ICommandHandler<MergeBranchCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to confirm that the project exists in the command's organization; it is never
    /// written to.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ThreeWayDiffService _diffService;
    private readonly MergeExecutor _mergeExecutor;
    private readonly IPublisher _publisher;
    /// <summary>
    /// Supplies only the actor's display name for audit entries; the acting user id comes from the
    /// command.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditTrailService _auditTrail;
    private readonly ILogger<MergeBranchCommandHandler> _logger;

    public MergeBranchCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ThreeWayDiffService diffService,
        MergeExecutor mergeExecutor,
        IPublisher publisher,
        ICurrentUserService currentUser,
        IAuditTrailService auditTrail,
        ILogger<MergeBranchCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _diffService = diffService;
        _mergeExecutor = mergeExecutor;
        _publisher = publisher;
        _currentUser = currentUser;
        _auditTrail = auditTrail;
        _logger = logger;
    }

    /// <summary>
    /// Each lookup is scoped by the one before it: project by organization, spec by project. The
    /// branch query has no spec filter, so its scope is checked through the version, which must
    /// match branch.SpecVersionId and also belong to the spec; otherwise it is reported as
    /// BRANCH_NOT_FOUND. The branch is loaded with tracking so that MarkAsMerged is saved later.
    /// </summary>
    public async Task Handle(MergeBranchCommand command, CancellationToken ct)
    {
        // Resolve project
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == command.ProjectPublicId
                && p.OrganizationId == command.OrganizationId && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Resolve spec
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == command.SpecPublicId
                && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Load branch with snapshot
        var branch = await _dbContext.SpecBranches
            .Include(b => b.BaseSnapshot)
            .FirstOrDefaultAsync(b => b.PublicId == command.BranchPublicId
                && !b.IsDeleted, ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // Load version
        var version = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.Id == branch.SpecVersionId
                && v.ApiSpecificationId == spec.Id, ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // Validate
        if (branch.Status != BranchStatus.Active)
            throw new ConflictException("Only active branches can be merged.", "BRANCH_NOT_ACTIVE");
        // The branch status is checked first, so an inactive branch on a non-draft version reports
        // BRANCH_NOT_ACTIVE; both checks run before any entity is loaded.
        if (version.Status != VersionStatus.Draft)
            throw new ConflictException("Branches can only be merged into draft versions.", "VERSION_NOT_DRAFT");

        // Parse snapshot
        var snapshotEndpointIds = ParseIds(branch.BaseSnapshot?.EndpointIdsJson);
        // A branch with no BaseSnapshot, or with empty or unreadable JSON, yields empty sets, so
        // the diff receives no base IDs for that kind.
        var snapshotSchemaIds = ParseIds(branch.BaseSnapshot?.SchemaIdsJson);
        var snapshotFolderIds = ParseIds(branch.BaseSnapshot?.FolderIdsJson);

        // Load main (version) entities
        var mainEndpoints = await LoadMainEndpointsAsync(spec.Id, version.Id, ct);
        // Main rows are selected by SpecVersionId and branch rows by BranchId; together with the
        // snapshot sets they form the three sides of each comparison.
        var branchEndpoints = await LoadBranchEndpointsAsync(spec.Id, branch.Id, ct);
        var mainSchemas = await LoadMainSchemasAsync(spec.Id, version.Id, ct);
        var branchSchemas = await LoadBranchSchemasAsync(spec.Id, branch.Id, ct);
        var mainFolders = await LoadMainFoldersAsync(spec.Id, version.Id, ct);
        var branchFolders = await LoadBranchFoldersAsync(spec.Id, branch.Id, ct);

        // Build source maps
        var endpointSourceMap = await BuildSourceMapAsync<Endpoint>(branch.Id, ct);
        // Each map goes from a branch row's PublicId to its SourceEntityId, the internal Id of the
        // row it was copied from; branch rows with no SourceEntityId are left out.
        var schemaSourceMap = await BuildSourceMapAsync<Schema>(branch.Id, ct);
        var folderSourceMap = await BuildSourceMapAsync<Folder>(branch.Id, ct);

        // Build main ID maps (version-scoped public IDs)
        var mainEndpointIdMap = await BuildMainIdMapAsync<Endpoint>(spec.Id, version.Id, ct);
        // These maps go the other way, from internal Id to PublicId for the version's rows. For
        // example, a branch endpoint G1 with SourceEntityId 42 and a main entry 42→G2 connect G1
        // to G2.
        var mainSchemaIdMap = await BuildMainIdMapAsync<Schema>(spec.Id, version.Id, ct);
        var mainFolderIdMap = await BuildMainIdMapAsync<Folder>(spec.Id, version.Id, ct);

        // Compute diffs
        var endpointDiff = _diffService.CompareEndpoints(
            snapshotEndpointIds, mainEndpoints, branchEndpoints, endpointSourceMap, mainEndpointIdMap);
        // Each kind is diffed on its own, and all three diffs finish before any conflict is
        // checked.
        var schemaDiff = _diffService.CompareSchemas(
            snapshotSchemaIds, mainSchemas, branchSchemas, schemaSourceMap, mainSchemaIdMap);
        var folderDiff = _diffService.CompareFolders(
            snapshotFolderIds, mainFolders, branchFolders, folderSourceMap, mainFolderIdMap);

        // Check for unresolved conflicts
        var allConflicts = endpointDiff.Conflicts
            .Concat(schemaDiff.Conflicts)
            .Concat(folderDiff.Conflicts)
            .ToList();

        // Conflicts are counted across all kinds, so 2 endpoint conflicts and 1 schema conflict
        // give a message reporting 3. No change has been made at this point.
        if (allConflicts.Count > 0)
            throw new ConflictException(
                $"Branch has {allConflicts.Count} unresolved conflict(s). Resolve all conflicts before merging.",
                "UNRESOLVED_CONFLICTS");

        // Gather all auto-mergeable changes
        var allAutoMergeable = endpointDiff.AutoMergeableChanges
            .Concat(schemaDiff.AutoMergeableChanges)
            .Concat(folderDiff.AutoMergeableChanges)
            .ToList();

        // Execute merge in transaction
        var strategy = _dbContext.Database.CreateExecutionStrategy();
        // Declared outside the delegate so that the result of the last attempt is still available
        // after the execution strategy returns; a retry replaces it.
        List<MergedEntityAudit> mergedAudits = new();
        // The retrying execution strategy has to run the whole unit of work, so the transaction is
        // opened inside the delegate and the merge is repeated in full if the strategy retries it.
        await strategy.ExecuteAsync(async () =>
        {
            // await using disposes the transaction; if CommitAsync is never reached, disposal
            // rolls back the work.
            await using var tx = await _dbContext.Database.BeginTransactionAsync(ct);

            // Apply all changes atomically
            mergedAudits = await _mergeExecutor.ApplyBranchChangesAsync(
                branch.Id, version.Id, spec.Id, allAutoMergeable, command.UserId, ct);

            // Mark branch as merged
            branch.MarkAsMerged();

            // Cleanup branch entity rows
            await _mergeExecutor.CleanupBranchEntitiesAsync(branch.Id, command.UserId, ct);

            // Finalize all merge changes
            await _dbContext.SaveChangesAsync(ct);
            // SaveChangesAsync has just persisted the branch status together with whatever the
            // executor tracked; the commit makes them durable together.
            await tx.CommitAsync(ct);
        });

        // Write audit trail for merged entities (outside DB transaction)
        if (mergedAudits.Count > 0)
        {
            // Falls back to the email when the user has no name.
            var actorName = _currentUser.Name ?? _currentUser.Email;
            // Writes one entry per merged entity, keyed by the main-side public ID. Its JSON
            // details hold the method, path and name, a branch-merge source tag and the branch
            // name. The merge is already committed, so a failure here cannot undo it, but the
            // failure propagates and the event below is skipped.
            await _auditTrail.LogRangeAsync(
                mergedAudits.Select(a => new AuditTrailEntryRequest(
                    command.OrganizationId, spec.Id, a.EntityType, a.MainPublicId,
                    a.Action, command.UserId, actorName, null,
                    System.Text.Json.JsonSerializer.Serialize(new { a.Method, a.Path, a.Name, Source = "branch-merge", BranchName = branch.Name }))).ToList(),
                ct);
        }

        // Publish domain events
        try
        {
            // Runs after the commit; a publish failure is logged and swallowed so that the command
            // still succeeds over data that is already saved.
            await _publisher.Publish(new BranchMergedIntegrationEvent(
                version.PublicId, branch.PublicId, branch.Name), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to publish BranchMergedIntegrationEvent for branch {BranchPublicId}",
                branch.PublicId);
        }
    }

    /// <summary>
    /// Returns an empty set for null or empty input, for malformed JSON (caught), and for the
    /// literal null, which deserializes to null. Duplicates collapse, so "[1,2,2]" becomes {1,2}.
    /// </summary>
    private static HashSet<long> ParseIds(string? json)
    {
        if (string.IsNullOrEmpty(json)) return [];
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<long>>(json)?.ToHashSet() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Untracked, non-deleted endpoints of the target version, projected into the same DTO shape as
    /// the branch side so that the diff compares like with like.
    /// </summary>
    private async Task<List<EndpointDto>> LoadMainEndpointsAsync(long specId, long versionId, CancellationToken ct)
    {
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId
                && e.SpecVersionId == versionId && !e.IsDeleted)
            .Select(EndpointDtoMapper.ToDiffDto)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Branch rows are hidden by the query filter named Branch; only that named filter is bypassed
    /// here, and the BranchId condition limits the result to this branch.
    /// </summary>
    private async Task<List<EndpointDto>> LoadBranchEndpointsAsync(long specId, long branchId, CancellationToken ct)
    {
        return await _dbContext.Endpoints
            .AsNoTracking()
            .IgnoreQueryFilters(["Branch"]) // bypass branch query filter — BranchId match is correct
            .Where(e => e.ApiSpecificationId == specId
                && e.BranchId == branchId && !e.IsDeleted)
            .Select(EndpointDtoMapper.ToDiffDto)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Type, count and kind are fixed constants in this projection, so they never differ between
    /// sides. The comparison sees only name, description, JSON schema and timestamps. The branch
    /// projection must stay identical to this one.
    /// </summary>
    private async Task<List<SchemaDto>> LoadMainSchemasAsync(long specId, long versionId, CancellationToken ct)
    {
        return await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == specId
                && s.SpecVersionId == versionId && !s.IsDeleted)
            .Select(s => new SchemaDto(s.PublicId, s.Name, s.Description, "object", 0,
                s.CreatedAt, s.ModifiedAt, null, s.JsonSchema, null, SchemaKind.Object))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Mirrors LoadMainSchemasAsync, selecting by BranchId with the Branch filter bypassed.
    /// </summary>
    private async Task<List<SchemaDto>> LoadBranchSchemasAsync(long specId, long branchId, CancellationToken ct)
    {
        return await _dbContext.Schemas
            .AsNoTracking()
            .IgnoreQueryFilters(["Branch"]) // bypass branch query filter — BranchId match is correct
            .Where(s => s.ApiSpecificationId == specId
                && s.BranchId == branchId && !s.IsDeleted)
            .Select(s => new SchemaDto(s.PublicId, s.Name, s.Description, "object", 0,
                s.CreatedAt, s.ModifiedAt, null, s.JsonSchema, null, SchemaKind.Object))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Only PublicId, Name, Icon and SortOrder are carried, so changes to any other folder field do
    /// not take part in the diff.
    /// </summary>
    private async Task<List<FolderDiffInfo>> LoadMainFoldersAsync(long specId, long versionId, CancellationToken ct)
    {
        return await _dbContext.Folders
            .AsNoTracking()
            .Where(f => f.ApiSpecificationId == specId
                && f.SpecVersionId == versionId && !f.IsDeleted)
            .Select(f => new FolderDiffInfo(f.PublicId, f.Name, f.Icon, f.SortOrder))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Branch-side counterpart of LoadMainFoldersAsync, with the same projection.
    /// </summary>
    private async Task<List<FolderDiffInfo>> LoadBranchFoldersAsync(long specId, long branchId, CancellationToken ct)
    {
        return await _dbContext.Folders
            .AsNoTracking()
            .IgnoreQueryFilters(["Branch"]) // bypass branch query filter — BranchId match is correct
            .Where(f => f.ApiSpecificationId == specId
                && f.BranchId == branchId && !f.IsDeleted)
            .Select(f => new FolderDiffInfo(f.PublicId, f.Name, f.Icon, f.SortOrder))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Picks the table by comparing TEntity at runtime; any other type gets an empty map. The rows
    /// are selected by branch alone, not by spec. ToDictionaryAsync throws if two rows share a
    /// PublicId.
    /// </summary>
    private async Task<Dictionary<Guid, long>> BuildSourceMapAsync<TEntity>(long branchId, CancellationToken ct)
        where TEntity : class
    {
        if (typeof(TEntity) == typeof(Endpoint))
        {
            return await _dbContext.Endpoints
                .AsNoTracking()
                .IgnoreQueryFilters(["Branch"]) // bypass branch query filter — BranchId match is correct
                .Where(e => e.BranchId == branchId && e.SourceEntityId != null && !e.IsDeleted)
                .ToDictionaryAsync(e => e.PublicId, e => e.SourceEntityId!.Value, ct);
        }
        if (typeof(TEntity) == typeof(Schema))
        {
            return await _dbContext.Schemas
                .AsNoTracking()
                .IgnoreQueryFilters(["Branch"])
                .Where(s => s.BranchId == branchId && s.SourceEntityId != null && !s.IsDeleted)
                .ToDictionaryAsync(s => s.PublicId, s => s.SourceEntityId!.Value, ct);
        }
        if (typeof(TEntity) == typeof(Folder))
        {
            return await _dbContext.Folders
                .AsNoTracking()
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.BranchId == branchId && f.SourceEntityId != null && !f.IsDeleted)
                .ToDictionaryAsync(f => f.PublicId, f => f.SourceEntityId!.Value, ct);
        }
        // Fallback for a TEntity that is not one of the three handled types.
        return new Dictionary<Guid, long>();
    }

    /// <summary>
    /// Uses the same runtime type dispatch as BuildSourceMapAsync, scoped to the spec and version,
    /// and maps internal Id to PublicId for non-deleted main rows.
    /// </summary>
    private async Task<Dictionary<long, Guid>> BuildMainIdMapAsync<TEntity>(long specId, long versionId, CancellationToken ct)
        where TEntity : class
    {
        if (typeof(TEntity) == typeof(Endpoint))
        {
            return await _dbContext.Endpoints
                .AsNoTracking()
                .Where(e => e.ApiSpecificationId == specId
                    && e.SpecVersionId == versionId && !e.IsDeleted)
                .ToDictionaryAsync(e => e.Id, e => e.PublicId, ct);
        }
        if (typeof(TEntity) == typeof(Schema))
        {
            return await _dbContext.Schemas
                .AsNoTracking()
                .Where(s => s.ApiSpecificationId == specId
                    && s.SpecVersionId == versionId && !s.IsDeleted)
                .ToDictionaryAsync(s => s.Id, s => s.PublicId, ct);
        }
        if (typeof(TEntity) == typeof(Folder))
        {
            return await _dbContext.Folders
                .AsNoTracking()
                .Where(f => f.ApiSpecificationId == specId
                    && f.SpecVersionId == versionId && !f.IsDeleted)
                .ToDictionaryAsync(f => f.Id, f => f.PublicId, ct);
        }
        // Any other TEntity yields an empty map, so the diff receives no main IDs to resolve.
        return new Dictionary<long, Guid>();
    }
}
