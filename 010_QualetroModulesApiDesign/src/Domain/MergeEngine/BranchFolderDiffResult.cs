/*
 * Holds a folder diff between branches as three lists: changes, merge conflicts and auto-mergeable
 * changes.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.MergeEngine;

public record BranchFolderDiffResult(
    List<FolderDiffEntry> Changes,
    List<MergeConflict> Conflicts,
    List<AutoMergeableChange> AutoMergeableChanges);
