/*
 * Compares one spec branch against the main line of its spec version and reports the changes,
 * conflicts, auto-mergeable changes and breaking-change counts. Handle first resolves the project,
 * spec and branch in that order, because each lookup is scoped by the previous one's Id. It then
 * loads three views per entity kind: the branch's base snapshot Id sets, the main rows of the
 * version and the branch's own rows. It also builds two lookup maps per kind and passes all of
 * these to ThreeWayDiffService. The endpoint and schema changes are then reclassified by
 * BreakingChangeAnalyzer.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.CompareBranch;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.MergeEngine;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles CompareBranchQuery — compares a branch against main (d429 §4).
/// </summary>
public class CompareBranchQueryHandler : IQueryHandler<CompareBranchQuery, BranchDiffResultDto>
{
    /// <summary>
    /// Two contexts are needed because the project row is read through ProjectsDbContext while
    /// specs, branches and their entities come from ApiDesignDbContext.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ThreeWayDiffService _diffService;
    private readonly BreakingChangeAnalyzer _breakingChangeAnalyzer;

    public CompareBranchQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ThreeWayDiffService diffService,
        BreakingChangeAnalyzer breakingChangeAnalyzer)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _diffService = diffService;
        _breakingChangeAnalyzer = breakingChangeAnalyzer;
    }

    public async Task<BranchDiffResultDto> Handle(CompareBranchQuery query, CancellationToken ct)
    {
        // 1. Resolve project and spec
        var project = await _projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == query.ProjectPublicId
                && p.OrganizationId == query.OrganizationId && !p.IsDeleted, ct)
            ?? throw new Qualetro.Shared.Exceptions.NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Filtering by project.Id as well as PublicId means a spec from another project or
        // organization reports SPEC_NOT_FOUND even when its PublicId exists.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == query.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // 2. Resolve branch
        var branch = await _dbContext.SpecBranches.AsNoTracking()
            .Include(b => b.BaseSnapshot)
            .FirstOrDefaultAsync(b => b.PublicId == query.BranchPublicId && !b.IsDeleted, ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // Verify branch is on this spec's version
        if (!await _dbContext.SpecVersions.AnyAsync(v => v.Id == branch.SpecVersionId && v.ApiSpecificationId == spec.Id, ct))
            throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // 3. Parse snapshot IDs
        var snapshotEndpointIds = ParseIds(branch.BaseSnapshot?.EndpointIdsJson);
        // When BaseSnapshot is null the null-conditional yields null and ParseIds returns an empty
        // set, so the diff then sees no baseline entities of that kind.
        var snapshotSchemaIds = ParseIds(branch.BaseSnapshot?.SchemaIdsJson);
        var snapshotFolderIds = ParseIds(branch.BaseSnapshot?.FolderIdsJson);

        // 4. Load live main state (exclude branch-owned entities)
        var (mainEndpoints, _) = await LoadMainEndpointsAsync(spec.Id, branch.SpecVersionId, ct);
        // TotalCount is discarded here. Main loaders match SpecVersionId and keep the "Branch"
        // named query filter active, while the branch loaders below turn that filter off and match
        // BranchId.
        var (mainSchemas, _) = await LoadMainSchemasAsync(spec.Id, branch.SpecVersionId, ct);
        var mainFolders = await LoadMainFoldersAsync(spec.Id, branch.SpecVersionId, ct);

        // 5. Load live branch state (exclude main-owned entities)
        var (branchEndpoints, _) = await LoadBranchEndpointsAsync(spec.Id, branch.Id, ct);
        // Branch loads take branch.Id rather than the version Id, so they return only rows whose
        // BranchId is this branch.
        var (branchSchemas, _) = await LoadBranchSchemasAsync(spec.Id, branch.Id, ct);
        var branchFolders = await LoadBranchFoldersAsync(spec.Id, branch.Id, ct);

        // 6. Build branch source maps (branch entity PublicId → SourceEntityId)
        var endpointSourceMap = await BuildSourceMapAsync(branch.Id, "endpoint", ct);
        // Each source map links a branch row's PublicId to the main-row Id it was copied from;
        // branch rows with no SourceEntityId are left out.
        var schemaSourceMap = await BuildSourceMapAsync(branch.Id, "schema", ct);
        var folderSourceMap = await BuildSourceMapAsync(branch.Id, "folder", ct);

        // 7. Build main entity Id→PublicId maps (for branchmain_modified detection)
        var mainEndpointIdMap = await BuildMainIdMapAsync(spec.Id, branch.SpecVersionId, "endpoint", ct);
        // Paired with a source map, this lets a branch row with SourceEntityId 42 be matched to
        // the main row whose Id is 42 and its PublicId.
        var mainSchemaIdMap = await BuildMainIdMapAsync(spec.Id, branch.SpecVersionId, "schema", ct);
        var mainFolderIdMap = await BuildMainIdMapAsync(spec.Id, branch.SpecVersionId, "folder", ct);

        // 8. Run three-way merge diff
        var endpointDiff = _diffService.CompareEndpoints(
            snapshotEndpointIds, mainEndpoints, branchEndpoints, endpointSourceMap, mainEndpointIdMap);
        // The three comparisons are independent and share the same argument shape: baseline Ids,
        // main list, branch list, source map, main Id map.
        var schemaDiff = _diffService.CompareSchemas(
            snapshotSchemaIds, mainSchemas, branchSchemas, schemaSourceMap, mainSchemaIdMap);
        var folderDiff = _diffService.CompareFolders(
            snapshotFolderIds, mainFolders, branchFolders, folderSourceMap, mainFolderIdMap);

        // 9. Combine results
        var allConflicts = endpointDiff.Conflicts
            .Concat(schemaDiff.Conflicts)
            .Concat(folderDiff.Conflicts)
            .ToList();

        // Conflicts and auto-mergeable changes are concatenated in endpoint, schema, folder order,
        // and the summary below counts only endpoint and schema changes.
        var allAutoMergeable = endpointDiff.AutoMergeableChanges
            .Concat(schemaDiff.AutoMergeableChanges)
            .Concat(folderDiff.AutoMergeableChanges)
            .ToList();

        // 10. Build summary
        var summary = new DiffSummary(
            EndpointsAdded: endpointDiff.Changes.Count(e => e.ChangeType == DiffChangeType.Added),
            EndpointsModified: endpointDiff.Changes.Count(e => e.ChangeType == DiffChangeType.Modified),
            EndpointsRemoved: endpointDiff.Changes.Count(e => e.ChangeType == DiffChangeType.Removed),
            SchemasAdded: schemaDiff.Changes.Count(s => s.ChangeType == DiffChangeType.Added),
            SchemasModified: schemaDiff.Changes.Count(s => s.ChangeType == DiffChangeType.Modified),
            SchemasRemoved: schemaDiff.Changes.Count(s => s.ChangeType == DiffChangeType.Removed));

        // Breaking Change Analyzer — reuse the same pipeline as version diff (d429 §2.3, §3.3)
        var classifiedChanges = new List<ClassifiedChangeDto>();
        var breakingCount = 0;
        var nonBreakingCount = 0;
        var deprecatedCount = 0;
        // The analyzer runs only when endpoints or schemas changed; a folder-only change leaves
        // all three counts at 0 and classifiedChanges empty.
        if (endpointDiff.Changes.Count > 0 || schemaDiff.Changes.Count > 0)
        {
            var now = DateTime.UtcNow;
            // The same version DTO is passed as both source and target, so only the summary and
            // change lists carry the branch comparison into the analyzer.
            var dummySourceVersion = new SpecVersionDto(
                Guid.Empty, "branch", VersionStatus.Draft, now, null, null);
            // Wrapping the branch changes in a VersionDiffResultDto lets the analyzer used for
            // version diffs classify them unchanged.
            var resultForAnalyzer = new VersionDiffResultDto(
                dummySourceVersion,
                dummySourceVersion,
                summary,
                endpointDiff.Changes,
                schemaDiff.Changes);

            var analysis = _breakingChangeAnalyzer.Analyze(resultForAnalyzer);
            breakingCount = analysis.BreakingCount;
            nonBreakingCount = analysis.NonBreakingCount;
            deprecatedCount = analysis.DeprecatedCount;
            // Classification and Target enums become lowercase strings via ToLowerInvariant, so
            // the output does not depend on the server culture.
            classifiedChanges = analysis.Changes
                .Select(c => new ClassifiedChangeDto(
                    c.Classification.ToString().ToLowerInvariant(),
                    c.RuleId,
                    c.Target.ToString().ToLowerInvariant(),
                    c.Description,
                    c.AffectedEntity,
                    c.MigrationHint))
                .ToList();
        }

        // Folder changes are returned alongside the others even though neither the summary nor the
        // breaking-change analysis covers folders.
        return new BranchDiffResultDto(
            branch.PublicId,
            branch.Name,
            summary,
            endpointDiff.Changes,
            schemaDiff.Changes,
            folderDiff.Changes,
            allConflicts,
            allAutoMergeable,
            breakingCount,
            nonBreakingCount,
            deprecatedCount,
            classifiedChanges);
    }

    /// <summary>
    /// Null or empty input, a JSON literal null and malformed JSON all yield an empty set.
    /// Duplicates collapse, so "[3,3,7]" becomes {3, 7}.
    /// </summary>
    private static HashSet<long> ParseIds(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new HashSet<long>();
        try
        {
            var list = JsonSerializer.Deserialize<List<long>>(json);
            return list?.ToHashSet() ?? new HashSet<long>();
        }
        catch
        {
            return new HashSet<long>();
        }
    }

    // ───── Main Entity Loading Methods ─────

    private async Task<(List<EndpointDto> Endpoints, int TotalCount)> LoadMainEndpointsAsync(
        long specId, long versionId, CancellationToken ct)
    {
        // The EndpointDtoMapper.ToDiffDto projection runs inside the query. Ordering by SortOrder
        // then Path gives a stable list, and the returned count always equals the list length.
        var items = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == versionId && !e.IsDeleted)
            .OrderBy(e => e.SortOrder).ThenBy(e => e.Path)
            .Select(EndpointDtoMapper.ToDiffDto)
            .ToListAsync(ct);
        return (items, items.Count);
    }

    private async Task<(List<EndpointDto> Endpoints, int TotalCount)> LoadBranchEndpointsAsync(
        long specId, long branchId, CancellationToken ct)
    {
        // IgnoreQueryFilters with the name "Branch" lifts only that named filter; the explicit
        // BranchId and IsDeleted conditions still apply.
        var items = await _dbContext.Endpoints.AsNoTracking().IgnoreQueryFilters(["Branch"])
            .Where(e => e.ApiSpecificationId == specId && e.BranchId == branchId && !e.IsDeleted)
            .OrderBy(e => e.SortOrder).ThenBy(e => e.Path)
            .Select(EndpointDtoMapper.ToDiffDto)
            .ToListAsync(ct);
        return (items, items.Count);
    }

    private async Task<(List<SchemaDto> Schemas, int TotalCount)> LoadMainSchemasAsync(
        long specId, long versionId, CancellationToken ct)
    {
        // The type "object", the 0 and the null fields are fixed for every row, so schema
        // comparison rests on Name, Description, JsonSchema, Kind and the timestamps.
        var items = await _dbContext.Schemas.AsNoTracking()
            .Where(s => s.ApiSpecificationId == specId && s.SpecVersionId == versionId && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new SchemaDto(
                s.PublicId, s.Name, s.Description, "object", 0,
                s.CreatedAt, s.ModifiedAt, null, s.JsonSchema, null, s.Kind))
            .ToListAsync(ct);
        return (items, items.Count);
    }

    private async Task<(List<SchemaDto> Schemas, int TotalCount)> LoadBranchSchemasAsync(
        long specId, long branchId, CancellationToken ct)
    {
        // Uses the same projection as the main schema loader, so main and branch SchemaDto values
        // differ only in their row data.
        var items = await _dbContext.Schemas.AsNoTracking().IgnoreQueryFilters(["Branch"])
            .Where(s => s.ApiSpecificationId == specId && s.BranchId == branchId && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new SchemaDto(
                s.PublicId, s.Name, s.Description, "object", 0,
                s.CreatedAt, s.ModifiedAt, null, s.JsonSchema, null, s.Kind))
            .ToListAsync(ct);
        return (items, items.Count);
    }

    private async Task<List<FolderDiffInfo>> LoadMainFoldersAsync(
        long specId, long versionId, CancellationToken ct)
    {
        // Folders are projected to FolderDiffInfo with PublicId, Name, Icon and SortOrder, and
        // ordered by SortOrder alone.
        return await _dbContext.Folders.AsNoTracking()
            .Where(f => f.ApiSpecificationId == specId && f.SpecVersionId == versionId && !f.IsDeleted)
            .OrderBy(f => f.SortOrder)
            .Select(f => new FolderDiffInfo(f.PublicId, f.Name, f.Icon, f.SortOrder))
            .ToListAsync(ct);
    }

    private async Task<List<FolderDiffInfo>> LoadBranchFoldersAsync(
        long specId, long branchId, CancellationToken ct)
    {
        // Mirrors LoadMainFoldersAsync but selects this branch's rows with the "Branch" named
        // filter lifted.
        return await _dbContext.Folders.AsNoTracking().IgnoreQueryFilters(["Branch"])
            .Where(f => f.ApiSpecificationId == specId && f.BranchId == branchId && !f.IsDeleted)
            .OrderBy(f => f.SortOrder)
            .Select(f => new FolderDiffInfo(f.PublicId, f.Name, f.Icon, f.SortOrder))
            .ToListAsync(ct);
    }

    // ───── Branch Source Map Builder ─────

    /// <summary>
    /// Builds a mapping from branch entity PublicId → SourceEntityId (main PK)
    /// for a specific entity type.
    /// </summary>
    private async Task<Dictionary<Guid, long>> BuildSourceMapAsync(
        long branchId, string entityType, CancellationToken ct)
    {
        // Any entityType string other than the three literals returns an empty map.
        // ToDictionaryAsync throws if two rows share a PublicId.
        switch (entityType)
        {
            case "endpoint":
                // The SourceEntityId null check in Where is what lets the value selector read
                // SourceEntityId!.Value.
                return await _dbContext.Endpoints.AsNoTracking().IgnoreQueryFilters(["Branch"])
                    .Where(e => e.BranchId == branchId && e.SourceEntityId != null && !e.IsDeleted)
                    .ToDictionaryAsync(e => e.PublicId, e => e.SourceEntityId!.Value, ct);

            case "schema":
                return await _dbContext.Schemas.AsNoTracking().IgnoreQueryFilters(["Branch"])
                    .Where(s => s.BranchId == branchId && s.SourceEntityId != null && !s.IsDeleted)
                    .ToDictionaryAsync(s => s.PublicId, s => s.SourceEntityId!.Value, ct);

            case "folder":
                return await _dbContext.Folders.AsNoTracking().IgnoreQueryFilters(["Branch"])
                    .Where(f => f.BranchId == branchId && f.SourceEntityId != null && !f.IsDeleted)
                    .ToDictionaryAsync(f => f.PublicId, f => f.SourceEntityId!.Value, ct);

            default:
                return new Dictionary<Guid, long>();
        }
    }

    /// <summary>
    /// Builds a mapping from entity Id (main PK) → PublicId for main-owned entities.
    /// Used for branchmain_modified detection.
    /// </summary>
    private async Task<Dictionary<long, Guid>> BuildMainIdMapAsync(
        long specId, long versionId, string entityType, CancellationToken ct)
    {
        // Uses the same spec, version and not-deleted conditions as the main loaders, so the keys
        // are the Ids of the same main rows the diff receives.
        switch (entityType)
        {
            case "endpoint":
                return await _dbContext.Endpoints.AsNoTracking()
                    .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == versionId && !e.IsDeleted)
                    .ToDictionaryAsync(e => e.Id, e => e.PublicId, ct);

            case "schema":
                return await _dbContext.Schemas.AsNoTracking()
                    .Where(s => s.ApiSpecificationId == specId && s.SpecVersionId == versionId && !s.IsDeleted)
                    .ToDictionaryAsync(s => s.Id, s => s.PublicId, ct);

            case "folder":
                return await _dbContext.Folders.AsNoTracking()
                    .Where(f => f.ApiSpecificationId == specId && f.SpecVersionId == versionId && !f.IsDeleted)
                    .ToDictionaryAsync(f => f.Id, f => f.PublicId, ct);

            default:
                return new Dictionary<long, Guid>();
        }
    }
}
