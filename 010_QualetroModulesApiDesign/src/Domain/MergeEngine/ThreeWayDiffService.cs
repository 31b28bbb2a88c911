/*
 * Builds a three-way merge diff for endpoints, schemas and folders. It uses the ids recorded in
 * the merge-base snapshot, the current main items, the current branch items, a map from each
 * branch item to the internal id it was copied from, and a map from internal ids to main public
 * ids. All three Compare methods take the same four passes: additions on main, removals on main,
 * branch additions and modifications, then removals on the branch. Each pass appends to shared
 * lists that become one result record. The private field comparers decide what counts as
 * "Modified".
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.MergeEngine;

/// <summary>
/// Service for computing three-way diffs between merge base snapshot,
/// main branch current state, and branch current state.
/// Pure domain logic with no database dependencies.
/// </summary>
public class ThreeWayDiffService
{
    /// <summary>
    /// Computes endpoint-level diff changes for a branch merge.
    /// Compares mainEndpoints (current main) against branchEndpoints (current branch).
    /// </summary>
    public BranchEntityDiffResult CompareEndpoints(
        HashSet<long> snapshotEndpointIds,
        List<EndpointDto> mainEndpoints,
        List<EndpointDto> branchEndpoints,
        Dictionary<Guid, long> branchEndpointSourceMap,
        Dictionary<long, Guid> mainIdToPublicId)
    {
        // Three accumulators are built up by the passes below and handed back unchanged in the
        // result; each change is recorded with a source tag of "main" or "branch".
        var changes = new List<MergeConflict>();
        var autoMergeableChanges = new List<AutoMergeableChange>();
        var changeEntries = new List<EndpointDiffEntry>();

        // Keyed by the public Guid id, so ToDictionary throws if two main endpoints share an id.
        var mainEndpointMap = mainEndpoints.ToDictionary(e => e.Id);

        // Track which internal ids still map to a current main endpoint
        var mainEndpointIdsInBranch = new HashSet<long>();
        // For each main endpoint, every mapping entry is scanned, so an internal id lands in the
        // set only when its public id belongs to an endpoint that still exists on main.
        foreach (var endpoint in mainEndpoints)
        {
            foreach (var (internalId, publicId) in mainIdToPublicId)
            {
                if (publicId == endpoint.Id)
                {
                    mainEndpointIdsInBranch.Add(internalId);
                }
            }
        }

        // 1. Check for NEW endpoints: in main but not in branch snapshot
        foreach (var (internalId, publicId) in mainIdToPublicId)
        {
            // An internal id that main knows but the snapshot lacks was created on main after the
            // branch was cut; the TryGetValue below also requires that it still exists on main.
            if (!snapshotEndpointIds.Contains(internalId))
            {
                if (mainEndpointMap.TryGetValue(publicId, out var mainEndpoint))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "endpoint", mainEndpoint.Id,
                        $"{mainEndpoint.Method} {mainEndpoint.Path}",
                        DiffChangeType.Added, "main"));

                    // The old side is null because the endpoint had no prior state relative to the
                    // branch.
                    changeEntries.Add(new EndpointDiffEntry(
                        DiffChangeType.Added, null, mainEndpoint));
                }
            }
        }

        // 2. Check for REMOVED endpoints: in snapshot but deleted from main
        foreach (var snapshotEndpointId in snapshotEndpointIds)
        {
            // A snapshot id with no live main endpoint was deleted on main; snapshot ids absent
            // from the mapping are skipped without any record.
            if (!mainEndpointIdsInBranch.Contains(snapshotEndpointId))
            {
                // Only an auto-mergeable entry is added here, with a generic label, since the
                // deleted endpoint's DTO is no longer available to put in a diff entry.
                if (mainIdToPublicId.TryGetValue(snapshotEndpointId, out var publicId))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "endpoint", publicId, $"Endpoint {publicId}",
                        DiffChangeType.Removed, "main"));
                }
            }
        }

        // 3. Check for changes in branch endpoints
        var compareProcessedEndpoints = new HashSet<Guid>();

        // The source map ties each branch copy to the internal id of the main item it came from;
        // branch items without an entry were created on the branch.
        foreach (var branchEndpoint in branchEndpoints)
        {
            // NEW: no source mapping
            if (!branchEndpointSourceMap.TryGetValue(branchEndpoint.Id, out var originalInternalId))
            {
                autoMergeableChanges.Add(new AutoMergeableChange(
                    "endpoint", branchEndpoint.Id,
                    $"{branchEndpoint.Method} {branchEndpoint.Path}",
                    DiffChangeType.Added, "branch"));

                changeEntries.Add(new EndpointDiffEntry(
                    DiffChangeType.Added, null, branchEndpoint));
                continue;
            }

            // MODIFIED: has source mapping
            if (mainIdToPublicId.TryGetValue(originalInternalId, out var mainPublicId) &&
                mainEndpointMap.TryGetValue(mainPublicId, out var mainEndpoint))
            {
                // This set is filled here but not read later in this method.
                compareProcessedEndpoints.Add(mainPublicId);
                // The current main endpoint is compared with its branch copy, so an edit made on
                // either side shows up as a "branch" modification. A branch copy whose source was
                // deleted on main falls through both ifs and records nothing.
                var changedFields = GetEndpointChangedFields(mainEndpoint, branchEndpoint);
                if (changedFields.Count > 0)
                {
                    changeEntries.Add(new EndpointDiffEntry(
                        DiffChangeType.Modified, mainEndpoint, branchEndpoint, changedFields));
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "endpoint", branchEndpoint.Id,
                        $"{branchEndpoint.Method} {branchEndpoint.Path}",
                        DiffChangeType.Modified, "branch"));
                }
            }
        }

        // DELETED from branch
        foreach (var snapshotEndpointId in snapshotEndpointIds)
        {
            // The item must still exist on main, and no branch item may name it as its source.
            // Values.Contains scans the whole source map once per snapshot id. Example: snapshot
            // {5}, main still has 5, branch source values {6} gives a branch removal of 5.
            if (mainEndpointIdsInBranch.Contains(snapshotEndpointId) &&
                !branchEndpointSourceMap.Values.Contains(snapshotEndpointId))
            {
                if (mainIdToPublicId.TryGetValue(snapshotEndpointId, out var publicId))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "endpoint", publicId, $"Endpoint {publicId}",
                        DiffChangeType.Removed, "branch"));

                    // Membership in mainEndpointIdsInBranch means the mapped public id is in
                    // mainEndpointMap, so this lookup finds the main DTO to use as the old side.
                    if (mainEndpointMap.TryGetValue(publicId, out var endpoint))
                    {
                        changeEntries.Add(new EndpointDiffEntry(
                            DiffChangeType.Removed, endpoint, null));
                    }
                }
            }
        }

        // The entries go to Changes, the list named changes to Conflicts, and the auto-mergeable
        // list to AutoMergeableChanges, matching the record's parameter order.
        return new BranchEntityDiffResult(changeEntries, changes, autoMergeableChanges);
    }

    /// <summary>
    /// Computes schema-level diff changes for a branch merge.
    /// </summary>
    public BranchSchemaDiffResult CompareSchemas(
        HashSet<long> snapshotSchemaIds,
        List<SchemaDto> mainSchemas,
        List<SchemaDto> branchSchemas,
        Dictionary<Guid, long> branchSchemaSourceMap,
        Dictionary<long, Guid> mainIdToPublicId)
    {
        var changes = new List<MergeConflict>();
        var autoMergeableChanges = new List<AutoMergeableChange>();
        var changeEntries = new List<SchemaDiffEntry>();

        // This method repeats CompareEndpoints for schemas, labelling them by Name, and
        // ToDictionary again throws on duplicate public ids.
        var mainSchemaMap = mainSchemas.ToDictionary(s => s.Id);

        // Track which internal ids still map to a current main schema
        var mainSchemaIdsInBranch = new HashSet<long>();
        // The membership set comes from one pass over the mapping with a key lookup. It selects
        // the same ids as the nested loop in CompareEndpoints.
        foreach (var (internalId, publicId) in mainIdToPublicId)
        {
            if (mainSchemaMap.ContainsKey(publicId))
            {
                mainSchemaIdsInBranch.Add(internalId);
            }
        }

        // 1. Check for NEW schemas: in main but not in branch snapshot
        foreach (var (internalId, publicId) in mainIdToPublicId)
        {
            // Example: mapping {10→G1, 11→G2}, snapshot {10}, main holds G1 and G2, so 11 is
            // reported as a schema added on main.
            if (!snapshotSchemaIds.Contains(internalId))
            {
                if (mainSchemaMap.TryGetValue(publicId, out var mainSchema))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "schema", mainSchema.Id, mainSchema.Name,
                        DiffChangeType.Added, "main"));

                    changeEntries.Add(new SchemaDiffEntry(
                        DiffChangeType.Added, null, mainSchema));
                }
            }
        }

        // 2. Check for REMOVED schemas: in snapshot but deleted from main
        foreach (var snapshotSchemaId in snapshotSchemaIds)
        {
            // Continuing the example with main holding only G2 and snapshot {10}: 10 has no live
            // main schema and is reported as removed on main.
            if (!mainSchemaIdsInBranch.Contains(snapshotSchemaId))
            {
                if (mainIdToPublicId.TryGetValue(snapshotSchemaId, out var publicId))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "schema", publicId, $"Schema {publicId}",
                        DiffChangeType.Removed, "main"));
                }
            }
        }

        // 3. Check for changes in branch schemas
        foreach (var branchSchema in branchSchemas)
        {
            // NEW: no source mapping
            if (!branchSchemaSourceMap.TryGetValue(branchSchema.Id, out var originalInternalId))
            {
                // Unmapped branch schemas count as branch-side additions, even when their name
                // matches a main schema.
                autoMergeableChanges.Add(new AutoMergeableChange(
                    "schema", branchSchema.Id, branchSchema.Name,
                    DiffChangeType.Added, "branch"));

                changeEntries.Add(new SchemaDiffEntry(
                    DiffChangeType.Added, null, branchSchema));
                continue;
            }

            // MODIFIED: has source mapping
            if (mainIdToPublicId.TryGetValue(originalInternalId, out var mainPublicId) &&
                mainSchemaMap.TryGetValue(mainPublicId, out var mainSchema))
            {
                // In the example, a branch schema whose source is 10 is compared against main
                // schema G1.
                var changedFields = GetSchemaChangedFields(mainSchema, branchSchema);
                if (changedFields.Count > 0)
                {
                    changeEntries.Add(new SchemaDiffEntry(
                        DiffChangeType.Modified, mainSchema, branchSchema, changedFields));
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "schema", branchSchema.Id, branchSchema.Name,
                        DiffChangeType.Modified, "branch"));
                }
            }
        }

        // DELETED from branch
        foreach (var snapshotSchemaId in snapshotSchemaIds)
        {
            // A snapshot schema that still exists on main but is the source of no branch schema
            // was deleted on the branch.
            if (mainSchemaIdsInBranch.Contains(snapshotSchemaId) &&
                !branchSchemaSourceMap.Values.Contains(snapshotSchemaId))
            {
                if (mainIdToPublicId.TryGetValue(snapshotSchemaId, out var publicId))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "schema", publicId, $"Schema {publicId}",
                        DiffChangeType.Removed, "branch"));

                    // The old side of this Removed entry is the current main schema.
                    if (mainSchemaMap.TryGetValue(publicId, out var schema))
                    {
                        changeEntries.Add(new SchemaDiffEntry(
                            DiffChangeType.Removed, schema, null));
                    }
                }
            }
        }

        return new BranchSchemaDiffResult(changeEntries, changes, autoMergeableChanges);
    }

    /// <summary>
    /// Computes folder-level diff changes for a branch merge.
    /// </summary>
    public BranchFolderDiffResult CompareFolders(
        HashSet<long> snapshotFolderIds,
        List<FolderDiffInfo> mainFolders,
        List<FolderDiffInfo> branchFolders,
        Dictionary<Guid, long> branchFolderSourceMap,
        Dictionary<long, Guid> mainIdToPublicId)
    {
        var changes = new List<MergeConflict>();
        var autoMergeableChanges = new List<AutoMergeableChange>();
        var changeEntries = new List<FolderDiffEntry>();

        // This method follows the same four passes for folders, using FolderDiffInfo and the
        // folder Name as the label.
        var mainFolderMap = mainFolders.ToDictionary(f => f.Id);

        // Track which internal ids still map to a current main folder
        var mainFolderIdsInBranch = new HashSet<long>();
        foreach (var (internalId, publicId) in mainIdToPublicId)
        {
            if (mainFolderMap.ContainsKey(publicId))
            {
                mainFolderIdsInBranch.Add(internalId);
            }
        }

        // 1. Check for NEW folders: in main but not in branch snapshot
        foreach (var (internalId, publicId) in mainIdToPublicId)
        {
            // A folder in the mapping but not in the snapshot, and still present on main, is an
            // addition from main.
            if (!snapshotFolderIds.Contains(internalId))
            {
                if (mainFolderMap.TryGetValue(publicId, out var mainFolder))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "folder", mainFolder.Id, mainFolder.Name,
                        DiffChangeType.Added, "main"));

                    changeEntries.Add(new FolderDiffEntry(
                        DiffChangeType.Added, null, mainFolder));
                }
            }
        }

        // 2. Check for REMOVED folders: in snapshot but deleted from main
        foreach (var snapshotFolderId in snapshotFolderIds)
        {
            // A snapshot folder with no live main folder is recorded as removed on main, without a
            // diff entry.
            if (!mainFolderIdsInBranch.Contains(snapshotFolderId))
            {
                if (mainIdToPublicId.TryGetValue(snapshotFolderId, out var publicId))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "folder", publicId, $"Folder {publicId}",
                        DiffChangeType.Removed, "main"));
                }
            }
        }

        // 3. Check for changes in branch folders
        foreach (var branchFolder in branchFolders)
        {
            // NEW: no source mapping
            if (!branchFolderSourceMap.TryGetValue(branchFolder.Id, out var originalInternalId))
            {
                // A branch folder with no source mapping is a branch-side addition.
                autoMergeableChanges.Add(new AutoMergeableChange(
                    "folder", branchFolder.Id, branchFolder.Name,
                    DiffChangeType.Added, "branch"));

                changeEntries.Add(new FolderDiffEntry(
                    DiffChangeType.Added, null, branchFolder));
                continue;
            }

            // MODIFIED: has source mapping
            if (mainIdToPublicId.TryGetValue(originalInternalId, out var mainPublicId) &&
                mainFolderMap.TryGetValue(mainPublicId, out var mainFolder))
            {
                // Only name, icon and sort order are compared, so a folder whose three fields
                // match records no change.
                var changedFields = GetFolderChangedFields(mainFolder, branchFolder);
                if (changedFields.Count > 0)
                {
                    changeEntries.Add(new FolderDiffEntry(
                        DiffChangeType.Modified, mainFolder, branchFolder, changedFields));
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "folder", branchFolder.Id, branchFolder.Name,
                        DiffChangeType.Modified, "branch"));
                }
            }
        }

        // DELETED from branch
        foreach (var snapshotFolderId in snapshotFolderIds)
        {
            // This uses the same branch-deletion test as for endpoints and schemas: the folder
            // still exists on main and no branch folder points back to it.
            if (mainFolderIdsInBranch.Contains(snapshotFolderId) &&
                !branchFolderSourceMap.Values.Contains(snapshotFolderId))
            {
                if (mainIdToPublicId.TryGetValue(snapshotFolderId, out var publicId))
                {
                    autoMergeableChanges.Add(new AutoMergeableChange(
                        "folder", publicId, $"Folder {publicId}",
                        DiffChangeType.Removed, "branch"));

                    if (mainFolderMap.TryGetValue(publicId, out var folder))
                    {
                        changeEntries.Add(new FolderDiffEntry(
                            DiffChangeType.Removed, folder, null));
                    }
                }
            }
        }

        return new BranchFolderDiffResult(changeEntries, changes, autoMergeableChanges);
    }

    /// <summary>
    /// Returns field names in a fixed order; an empty list means the pair is treated as unchanged
    /// and nothing is recorded. Example: Summary "A" vs "B" and ParameterCount 2 vs 3 gives
    /// ["summary", "parameters"].
    /// </summary>
    private static List<string> GetEndpointChangedFields(EndpointDto main, EndpointDto branch)
    {
        var fields = new List<string>();
        if (main.Summary != branch.Summary) fields.Add("summary");
        if (main.OperationId != branch.OperationId) fields.Add("operationId");
        if (main.IsDeprecated != branch.IsDeprecated) fields.Add("deprecated");
        // Parameters and responses are compared by count only, so only a change in how many there
        // are adds these names.
        if (main.ParameterCount != branch.ParameterCount) fields.Add("parameters");
        if (main.ResponseCount != branch.ResponseCount) fields.Add("responses");
        // Path and method can differ while the source mapping still pairs the two endpoints, so
        // they are reported as field changes, not as a removal plus an addition.
        if (main.Path != branch.Path) fields.Add("path");
        if (main.Method != branch.Method) fields.Add("method");
        return fields;
    }

    /// <summary>
    /// String fields use ordinal equality, so null and an empty string count as different, and so
    /// does any whitespace or key-order change in the JSON text.
    /// </summary>
    private static List<string> GetSchemaChangedFields(SchemaDto main, SchemaDto branch)
    {
        var fields = new List<string>();
        if (main.Description != branch.Description) fields.Add("description");
        if (main.SchemaType != branch.SchemaType) fields.Add("type");
        if (main.PropertyCount != branch.PropertyCount) fields.Add("properties");
        if (main.JsonSchema != branch.JsonSchema) fields.Add("jsonSchema");
        return fields;
    }

    /// <summary>
    /// Example: SortOrder 1 vs 3 with equal name and icon gives ["sortOrder"].
    /// </summary>
    private static List<string> GetFolderChangedFields(FolderDiffInfo main, FolderDiffInfo branch)
    {
        var fields = new List<string>();
        if (main.Name != branch.Name) fields.Add("name");
        if (main.Icon != branch.Icon) fields.Add("icon");
        if (main.SortOrder != branch.SortOrder) fields.Add("sortOrder");
        return fields;
    }
}

/// <summary>
/// Result of comparing branch endpoints against main
/// </summary>
public record BranchEntityDiffResult(
    List<EndpointDiffEntry> Changes,
    List<MergeConflict> Conflicts,
    List<AutoMergeableChange> AutoMergeableChanges);
