using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Computes and applies a rebase of a branch onto the current main rows of its spec version.
/// Three-way merge for linked entities (main changed since the branch forked AND the branch touched it);
/// new main entities are introduced only when not part of the snapshot and not already cloned.
/// </summary>
public class BranchRebaseService
{
    private readonly ApiDesignDbContext _dbContext;

    public BranchRebaseService(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<RebasePlan> ComputeRebasePlanAsync(
        long branchId,
        long specVersionId,
        long specId,
        SpecBranchSnapshot snapshot,
        CancellationToken ct)
    {
        var snap = snapshot.CreatedAt;
        var snapshotEndpointIds = ParseIds(snapshot.EndpointIdsJson);
        var snapshotSchemaIds = ParseIds(snapshot.SchemaIdsJson);
        var snapshotFolderIds = ParseIds(snapshot.FolderIdsJson);

        // Main rows of the fork version (not branch-scoped). Deleted rows that were in the snapshot are kept so a
        // branch clone of a row main has since deleted can be recognised.
        var mainEndpoints = await _dbContext.Endpoints.IgnoreQueryFilters().AsNoTracking()
            .Include(e => e.Parameters).Include(e => e.Responses).Include(e => e.RequestBody).Include(e => e.SecuritySchemes)
            .AsSplitQuery()
            .Where(e => e.BranchId == null && e.SpecVersionId == specVersionId
                        && (!e.IsDeleted || snapshotEndpointIds.Contains(e.Id)))
            .ToListAsync(ct);
        var mainSchemas = await _dbContext.Schemas.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.BranchId == null && s.SpecVersionId == specVersionId
                        && (!s.IsDeleted || snapshotSchemaIds.Contains(s.Id)))
            .ToListAsync(ct);
        var mainFolders = await _dbContext.Folders.IgnoreQueryFilters().AsNoTracking()
            .Where(f => f.BranchId == null && f.SpecVersionId == specVersionId
                        && (!f.IsDeleted || snapshotFolderIds.Contains(f.Id)))
            .ToListAsync(ct);

        // Branch clone rows.
        var cloneEndpoints = await _dbContext.Endpoints.IgnoreQueryFilters().AsNoTracking()
            .Include(e => e.Parameters).Include(e => e.Responses).Include(e => e.RequestBody).Include(e => e.SecuritySchemes)
            .AsSplitQuery()
            .Where(e => e.BranchId == branchId)
            .ToListAsync(ct);
        var cloneSchemas = await _dbContext.Schemas.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.BranchId == branchId)
            .ToListAsync(ct);
        var cloneFolders = await _dbContext.Folders.IgnoreQueryFilters().AsNoTracking()
            .Where(f => f.BranchId == branchId)
            .ToListAsync(ct);

        var plan = new RebasePlan
        {
            LiveMainEndpointIds = mainEndpoints.Where(e => !e.IsDeleted).Select(e => e.Id).ToList(),
            LiveMainSchemaIds = mainSchemas.Where(s => !s.IsDeleted).Select(s => s.Id).ToList(),
            LiveMainFolderIds = mainFolders.Where(f => !f.IsDeleted).Select(f => f.Id).ToList()
        };

        Classify(plan.Endpoints, mainEndpoints, cloneEndpoints, snapshotEndpointIds, snap,
            e => $"{e.Method} {e.Path}",
            e => e.SourceEntityId, e => e.Id, e => e.IsDeleted,
            e => EndpointMainChangedSince(e, snap),
            EndpointTouched,
            (main, clone) => LiveSubEntityCount(main) != LiveSubEntityCount(clone));

        Classify(plan.Schemas, mainSchemas, cloneSchemas, snapshotSchemaIds, snap,
            s => s.Name,
            s => s.SourceEntityId, s => s.Id, s => s.IsDeleted,
            s => s.ModifiedAt > snap,
            s => s.ModifiedAt.HasValue,
            (_, _) => false);

        Classify(plan.Folders, mainFolders, cloneFolders, snapshotFolderIds, snap,
            f => f.Name,
            f => f.SourceEntityId, f => f.Id, f => f.IsDeleted,
            f => f.ModifiedAt > snap,
            f => f.ModifiedAt.HasValue,
            (_, _) => false);

        return plan;
    }

    private static void Classify<T>(
        List<RebaseItem<T>> target,
        List<T> mains,
        List<T> clones,
        HashSet<long> snapshotIds,
        System.DateTime snap,
        Func<T, string> name,
        Func<T, long?> sourceId,
        Func<T, long> id,
        Func<T, bool> isDeleted,
        Func<T, bool> mainChangedSince,
        Func<T, bool> touched,
        Func<T, T, bool> refreshGuard) where T : class
    {
        // Index main rows by Id (SourceEntityId points at main rows).
        var mainById = mains.ToDictionary(id);
        // Several clone rows can share a SourceEntityId; key the merge on the first live clone per main row.
        var cloneBySource = clones.Where(c => sourceId(c) != null)
            .GroupBy(c => sourceId(c)!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(isDeleted).First());

        // New main entities: main-live rows that are neither in the snapshot nor cloned into the branch.
        foreach (var m in mains.Where(m => !isDeleted(m)))
        {
            // A row in the snapshot existed when the branch forked, so it is never "new" even if
            // it has no clone; a row already cloned is handled by the snapshot loop or was added
            // by an earlier rebase.
            if (!snapshotIds.Contains(id(m)) && !cloneBySource.ContainsKey(id(m)))
                target.Add(new RebaseItem<T>(RebaseActionKind.MainAdded, null, name(m), m, null));
        }

        // Existing branch clones — a tombstone is as real an edit as a modify.
        foreach (var gid in snapshotIds)
        {
            // Snapshot ids with no clone were never edited on the branch, so the branch still
            // reads the main row and nothing needs doing.
            if (!cloneBySource.TryGetValue(gid, out var c)) continue; // not cloned / detached
            mainById.TryGetValue(gid, out var m);
            // A snapshot id missing from mainById means the main row was hard-deleted; it is
            // treated the same as a soft-deleted one, so m may be null in this branch.
            var wasDeleted = m == null || isDeleted(m);
            var isDel = isDeleted(c);
            var mainChanged = m != null && mainChangedSince(m);
            if (wasDeleted)
            {
                // Main row gone or soft-deleted. A live clone the branch touched is a user decision to preserve,
                // not a no-op.
                if (!isDel) target.Add(touched(c)
                    ? new RebaseItem<T>(RebaseActionKind.Conflict, RebaseConflictKind.DeleteVsEdit, name(c), m, c)
                    : new RebaseItem<T>(RebaseActionKind.MainDeleted, null, name(c), m, c));
                // An orphaned clone that is already deleted agrees with main, so it produces no
                // item.
                continue;
            }
            // If main has not moved since the fork, the clone (edited or deleted) is already the
            // newest state and is left alone.
            if (!mainChanged) continue;
            if (isDel)
            {
                // The branch deleted a row that main went on to edit; adopting main would undo the
                // branch's deletion, so the user must decide.
                target.Add(new RebaseItem<T>(RebaseActionKind.Conflict, RebaseConflictKind.EditVsDelete, name(m!), m, c));
            }
            else if (touched(c) || refreshGuard(m!, c))
            {
                // refreshGuard catches clones whose sub-row set differs from main even when no
                // timestamp marks the clone as touched, e.g. main has 3 live parameters and the
                // clone 2; overwriting would silently change the clone.
                target.Add(new RebaseItem<T>(RebaseActionKind.Conflict, RebaseConflictKind.EditVsEdit, name(m!), m!, c));
            }
            else
            {
                // Untouched clone of a changed main row: safe to replace with a fresh copy of
                // main.
                target.Add(new RebaseItem<T>(RebaseActionKind.Refresh, null, name(m!), m!, c));
            }
        }
    }

    /// <summary>Main endpoint or any of its sub-rows created, modified or deleted AFTER the branch forked.</summary>
    private static bool EndpointMainChangedSince(Endpoint main, System.DateTime snap)
    {
        // ModifiedAt on the endpoint alone misses edits to child rows, so each sub-collection is
        // checked by created, modified and deleted time.
        if (main.ModifiedAt > snap) return true;

        if (main.Parameters.Any(p => p.CreatedAt > snap || p.ModifiedAt > snap || p.DeletedAt > snap)) return true;
        if (main.Responses.Any(r => r.CreatedAt > snap || r.ModifiedAt > snap || r.DeletedAt > snap)) return true;
        if (main.RequestBody != null
            && (main.RequestBody.CreatedAt > snap || main.RequestBody.ModifiedAt > snap || main.RequestBody.DeletedAt > snap)) return true;
        return main.SecuritySchemes.Any(s => s.CreatedAt > snap || s.ModifiedAt > snap || s.DeletedAt > snap);
    }

    /// <summary>Branch clone or its sub-entities touched (modified or soft-deleted).</summary>
    private static bool EndpointTouched(Endpoint clone)
    {
        // Any non-null ModifiedAt counts, even one before the fork, since clones are created after
        // the fork and start unmodified.
        if (clone.ModifiedAt != null) return true;
        if (clone.Parameters.Any(p => p.ModifiedAt != null || p.IsDeleted)) return true;
        if (clone.Responses.Any(r => r.ModifiedAt != null || r.IsDeleted)) return true;
        if (clone.RequestBody != null && (clone.RequestBody.ModifiedAt != null || clone.RequestBody.IsDeleted)) return true;
        return clone.SecuritySchemes.Any(s => s.ModifiedAt != null || s.IsDeleted);
    }

    private static int LiveSubEntityCount(Endpoint e)
    {
        // Example: 2 live parameters, 3 live responses, a live request body and 1 live security
        // scheme give 7.
        return e.Parameters.Count(p => !p.IsDeleted) + e.Responses.Count(r => !r.IsDeleted)
               + (e.RequestBody != null && !e.RequestBody.IsDeleted ? 1 : 0)
               + e.SecuritySchemes.Count(s => !s.IsDeleted);
    }

    /// <summary>
    /// Applies the plan: adopts new and updated main entities, retires branch clones whose main row is gone, and
    /// makes an explicit, resolution-driven decision for every merge conflict. Advances the branch's base snapshot
    /// when done. Throws ConflictException if any conflict lacks a resolution.
    /// </summary>
    public async Task ApplyRebaseAsync(
        RebasePlan plan,
        IReadOnlyDictionary<Guid, RebaseResolutionType> resolutions,
        long branchId,
        SpecBranchSnapshot snapshot,
        long userId,
        CancellationToken ct)
    {
        // Validated up front so Effective can index resolutions without a missing-key failure, and
        // so nothing is written when a conflict is unresolved.
        EnsureAllConflictsResolved(plan, resolutions);

        // Folders first (branch-local) so new/updated endpoints can reference the right folder.
        var folderCloneBySourceId = (await _dbContext.Folders.IgnoreQueryFilters()
                .Where(f => f.BranchId == branchId && !f.IsDeleted).ToListAsync(ct))
            .Where(f => f.SourceEntityId != null)
            .ToDictionary(f => f.SourceEntityId!.Value, f => f);

        var folderReparents = new List<(Folder Main, Folder Clone)>();
        var folderReplacements = new List<(long OldCloneId, Folder Clone)>();
        foreach (var item in plan.Folders)
        {
            var effective = Effective(item, resolutions);
            if (effective == null) continue;
            switch (effective.Value)
            {
                case RebaseActionKind.MainAdded:
                case RebaseActionKind.Refresh:
                    // The old clone is retired and replaced by a fresh clone, rather than updated
                    // in place, so branch and main start equal again.
                    if (item.BranchClone != null) await SoftDeleteFolderCloneAsync(item.BranchClone.Id, userId, ct);
                    var added = item.Main!.CloneForBranch(branchId);
                    _dbContext.Folders.Add(added);
                    folderReparents.Add((item.Main, added));
                    if (item.BranchClone != null) folderReplacements.Add((item.BranchClone.Id, added));
                    // Overwrites any older entry so later lookups find the new clone and not the
                    // retired one.
                    folderCloneBySourceId[item.Main!.Id] = added;
                    break;
                case RebaseActionKind.MainDeleted:
                    await SoftDeleteFolderCloneAsync(item.BranchClone!.Id, userId, ct);
                    // Main may be null for a hard-deleted main row, so the key falls back to the
                    // clone's SourceEntityId.
                    folderCloneBySourceId.Remove(item.Main?.Id ?? item.BranchClone.SourceEntityId!.Value);
                    break;
            }
        }
        // Saved before re-parenting because the new folder clones need database Ids for MoveTo and
        // for endpoints' folder links.
        await _dbContext.SaveChangesAsync(ct);

        // Move live branch endpoints and child folders of a retired folder clone onto its replacement.
        foreach (var (oldCloneId, replacement) in folderReplacements)
        {
            var movedEndpoints = await _dbContext.Endpoints.IgnoreQueryFilters()
                .Where(e => e.BranchId == branchId && !e.IsDeleted && e.FolderId == oldCloneId).ToListAsync(ct);
            foreach (var e in movedEndpoints) e.MoveToFolder(replacement.Id);
            var movedFolders = await _dbContext.Folders.IgnoreQueryFilters()
                .Where(f => f.BranchId == branchId && !f.IsDeleted && f.ParentFolderId == oldCloneId).ToListAsync(ct);
            foreach (var f in movedFolders) f.MoveTo(replacement.Id);
        }

        // Re-parent adopted folders under the branch clone of their main parent.
        foreach (var (main, fClone) in folderReparents)
        {
            // A parent with no live branch clone leaves the folder where CloneForBranch put it.
            if (main.ParentFolderId != null && folderCloneBySourceId.TryGetValue(main.ParentFolderId.Value, out var p))
                fClone.MoveTo(p.Id);
        }

        foreach (var item in plan.Endpoints)
        {
            var effective = Effective(item, resolutions);
            if (effective == null) continue;
            switch (effective.Value)
            {
                case RebaseActionKind.MainAdded:
                case RebaseActionKind.Refresh:
                    // The whole aggregate is retired, including children, so no orphaned sub-rows
                    // stay live under a deleted clone.
                    if (item.BranchClone != null) await SoftDeleteEndpointAggregateAsync(item.BranchClone.Id, userId, ct);
                    await CloneEndpointAggregateAsync(item.Main!, branchId, folderCloneBySourceId, ct);
                    break;
                case RebaseActionKind.MainDeleted:
                    await SoftDeleteEndpointAggregateAsync(item.BranchClone!.Id, userId, ct);
                    break;
            }
        }

        foreach (var item in plan.Schemas)
        {
            var effective = Effective(item, resolutions);
            if (effective == null) continue;
            switch (effective.Value)
            {
                case RebaseActionKind.MainAdded:
                case RebaseActionKind.Refresh:
                    if (item.BranchClone != null) await SoftDeleteSchemaCloneAsync(item.BranchClone.Id, userId, ct);
                    _dbContext.Schemas.Add(item.Main!.CloneForBranch(branchId));
                    break;
                case RebaseActionKind.MainDeleted:
                    await SoftDeleteSchemaCloneAsync(item.BranchClone!.Id, userId, ct);
                    break;
            }
        }

        // The new base is every live main row at plan time, so the next rebase sees rows adopted
        // or skipped now as already forked.
        snapshot.UpdateIdSets(
            JsonSerializer.Serialize(plan.LiveMainEndpointIds),
            JsonSerializer.Serialize(plan.LiveMainSchemaIds),
            JsonSerializer.Serialize(plan.LiveMainFolderIds));

        // One save covers endpoint children, schemas, soft deletes and the snapshot; endpoint rows
        // themselves were saved earlier to obtain Ids.
        await _dbContext.SaveChangesAsync(ct);
    }

    private static void EnsureAllConflictsResolved(RebasePlan plan, IReadOnlyDictionary<Guid, RebaseResolutionType> resolutions)
    {
        // Resolutions are keyed by the branch clone's PublicId, which is why every conflict item
        // carries a clone.
        var unresolved = plan.Endpoints.Where(i => i.Kind == RebaseActionKind.Conflict && !resolutions.ContainsKey(ClonePublicId(i))).Select(i => i.Name)
            .Concat(plan.Schemas.Where(i => i.Kind == RebaseActionKind.Conflict && !resolutions.ContainsKey(ClonePublicId(i))).Select(i => i.Name))
            .Concat(plan.Folders.Where(i => i.Kind == RebaseActionKind.Conflict && !resolutions.ContainsKey(ClonePublicId(i))).Select(i => i.Name))
            .ToList();

        if (unresolved.Count > 0)
        {
            throw new ConflictException(
                $"Rebase has {unresolved.Count} unresolved conflict(s): {string.Join(", ", unresolved)}. Resolve all conflicts before rebasing.",
                "UNRESOLVED_REBASE_CONFLICTS");
        }
    }

    /// <summary>
    /// Effective action for an item: Conflict is never applied blindly — it resolves via its explicit resolution
    /// (validated present by EnsureAllConflictsResolved). Returns null when the resolution means "don't touch".
    /// </summary>
    private static RebaseActionKind? Effective<T>(RebaseItem<T> item, IReadOnlyDictionary<Guid, RebaseResolutionType> resolutions) where T : class
    {
        // Non-conflict items apply as classified.
        if (item.Kind != RebaseActionKind.Conflict) return item.Kind;
        var resolution = resolutions[ClonePublicId(item)];
        // KeepBranch for a conflict means the clone stays exactly as the branch has it.
        if (resolution == RebaseResolutionType.KeepBranch) return null;
        // For an orphan, choosing main means following main's deletion, so the clone is retired.
        return item.ConflictKind == RebaseConflictKind.DeleteVsEdit
            ? RebaseActionKind.MainDeleted // main row is gone: retire the branch clone
            : RebaseActionKind.Refresh; // EditVsDelete, EditVsEdit: adopt latest main
    }

    /// <summary>PublicId of the branch clone a merge-conflict item refers to (never null for Conflict items).</summary>
    public static Guid ClonePublicId<T>(RebaseItem<T> item) where T : class => item.BranchClone switch
    {
        // Only the three entity types in a plan are matched; any other T or a null clone throws.
        Endpoint e => e.PublicId,
        Schema s => s.PublicId,
        Folder f => f.PublicId,
        _ => throw new System.InvalidOperationException("Conflict item without clone.")
    };

    private async Task CloneEndpointAggregateAsync(Endpoint main, long branchId, Dictionary<long, Folder> folderCloneBySourceId, CancellationToken ct)
    {
        var clone = main.CloneForBranch(branchId);
        if (main.FolderId != null && folderCloneBySourceId.TryGetValue(main.FolderId.Value, out var folderClone))
            clone.MoveToFolder(folderClone.Id);
        _dbContext.Endpoints.Add(clone);
        // Saved here so clone.Id is set before child rows reference it as their parent.
        await _dbContext.SaveChangesAsync(ct);

        // Deleted main children are not copied, so the new clone holds only main's live state.
        foreach (var p in main.Parameters.Where(p => !p.IsDeleted))
            _dbContext.EndpointParameters.Add(p.CloneForBranch(clone.Id, branchId));
        foreach (var r in main.Responses.Where(r => !r.IsDeleted))
            _dbContext.EndpointResponses.Add(r.CloneForBranch(clone.Id, branchId));
        if (main.RequestBody is { IsDeleted: false })
            _dbContext.EndpointRequestBodies.Add(main.RequestBody.CloneForBranch(clone.Id, branchId));
        foreach (var s in main.SecuritySchemes.Where(s => !s.IsDeleted))
            _dbContext.EndpointSecuritySchemes.Add(s.CloneForBranch(clone.Id, branchId));
    }

    private async Task SoftDeleteEndpointAggregateAsync(long cloneEndpointId, long userId, CancellationToken ct)
    {
        var clone = await _dbContext.Endpoints.IgnoreQueryFilters()
            .Include(e => e.Parameters).Include(e => e.Responses).Include(e => e.RequestBody).Include(e => e.SecuritySchemes)
            .AsSplitQuery()
            .FirstOrDefaultAsync(e => e.Id == cloneEndpointId, ct);
        // Already deleted or missing clones are skipped, so retiring the same clone twice has no
        // effect.
        if (clone == null || clone.IsDeleted) return;

        // Children are deleted one by one because only the loaded clone is marked, not its
        // sub-rows.
        clone.Delete(userId);
        foreach (var p in clone.Parameters.Where(p => !p.IsDeleted)) p.Delete(userId);
        foreach (var r in clone.Responses.Where(r => !r.IsDeleted)) r.Delete(userId);
        if (clone.RequestBody is { IsDeleted: false }) clone.RequestBody.Delete(userId);
        foreach (var s in clone.SecuritySchemes.Where(s => !s.IsDeleted)) s.Delete(userId);
    }

    private async Task SoftDeleteSchemaCloneAsync(long cloneSchemaId, long userId, CancellationToken ct)
    {
        var clone = await _dbContext.Schemas.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Id == cloneSchemaId, ct);
        if (clone != null && !clone.IsDeleted) clone.Delete(userId);
    }

    private async Task SoftDeleteFolderCloneAsync(long cloneFolderId, long userId, CancellationToken ct)
    {
        var clone = await _dbContext.Folders.IgnoreQueryFilters().FirstOrDefaultAsync(f => f.Id == cloneFolderId, ct);
        if (clone != null && !clone.IsDeleted) clone.Delete(userId);
    }

    private static HashSet<long> ParseIds(string json)
    {
        // Null, empty or malformed JSON, and a JSON null, all give an empty set, which makes every
        // live main row look new.
        if (string.IsNullOrEmpty(json)) return new HashSet<long>();
        try { return System.Text.Json.JsonSerializer.Deserialize<List<long>>(json)?.ToHashSet() ?? new HashSet<long>(); }
        catch { return new HashSet<long>(); }
    }

    /// <summary>
    /// One rebase merge outcome. <see cref="ConflictKind"/> is only meaningful when
    /// <see cref="Kind"/> is <see cref="RebaseActionKind.Conflict"/>.
    /// </summary>
    public sealed record RebaseItem<T>(
        RebaseActionKind Kind,
        RebaseConflictKind? ConflictKind,
        string Name,
        T? Main,
        T? BranchClone) where T : class;

    /// <summary>
    /// Built by ComputeRebasePlanAsync and passed back to ApplyRebaseAsync; the live-id lists
    /// become the next snapshot.
    /// </summary>
    public sealed class RebasePlan
    {
        public List<RebaseItem<Endpoint>> Endpoints { get; } = new();
        public List<RebaseItem<Schema>> Schemas { get; } = new();
        public List<RebaseItem<Folder>> Folders { get; } = new();
        public required List<long> LiveMainEndpointIds { get; init; }
        public required List<long> LiveMainSchemaIds { get; init; }
        public required List<long> LiveMainFolderIds { get; init; }

        /// <summary>
        /// Number of merge conflicts awaiting an explicit resolution before the rebase can proceed.
        /// </summary>
        public int ConflictCount =>
            Endpoints.Count(e => e.Kind == RebaseActionKind.Conflict) +
            Schemas.Count(s => s.Kind == RebaseActionKind.Conflict) +
            Folders.Count(f => f.Kind == RebaseActionKind.Conflict);

        /// <summary>
        /// Total number of items in the plan.
        /// </summary>
        public int BehindCount => Endpoints.Count + Schemas.Count + Folders.Count;
    }
}
