using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Enforces the maximum folder nesting depth on the Docs nav tree.
/// </summary>
public static class DocTreeDepthValidator
{
    public const int MaxNestingDepth = 4;

    /// <summary>
    /// Returns the 1-based depth a new leaf placed under <paramref name="parentFolderId"/>
    /// would occupy. 0 = version root.
    /// </summary>
    public static async Task<int> CalculateDepthAsync(
        long? parentFolderId,
        DocumentationDbContext dbContext,
        CancellationToken ct)
    {
        // A null parent means the item sits directly under the version root, which counts as depth
        // 1.
        if (parentFolderId is null) return 1;

        // Starts at 2 because the item sits one level below the given parent folder; each ancestor
        // found with a parent adds one more. Example: parent folder at root gives 2, its child
        // folder gives 3.
        int depth = 2;
        long? currentParentId = parentFolderId;

        while (currentParentId is not null)
        {
            // One query per ancestor, so the cost grows with the depth of the target.
            var row = await dbContext.DocTreeItems
                .Where(t => t.Type == DocTreeItemType.Folder
                    && t.ReferenceId == currentParentId.Value
                    && !t.IsDeleted)
                .Select(t => new { t.ParentFolderId })
                .FirstOrDefaultAsync(ct);

            // Stops when the folder row is missing or deleted as well as at the root, so a
            // dangling parent id ends the walk without an error.
            if (row?.ParentFolderId is null) break;
            currentParentId = row.ParentFolderId;
            depth++;
        }

        return depth;
    }

    /// <summary>
    /// Maximum descendant-folder depth rooted at <paramref name="folderId"/>.
    /// Leaf pages contribute 0.
    /// </summary>
    public static async Task<int> CalculateSubtreeDepthAsync(
        long folderId,
        long versionId,
        DocumentationDbContext dbContext,
        CancellationToken ct)
    {
        // Only folders count toward height; pages under the folder are ignored.
        var childFolderRefs = await dbContext.DocTreeItems
            .Where(t => t.DocVersionId == versionId
                && t.ParentFolderId == folderId
                && t.Type == DocTreeItemType.Folder
                && !t.IsDeleted)
            .Select(t => t.ReferenceId)
            .ToListAsync(ct);

        // A folder with no child folders has height 0, so moving it adds nothing below the target
        // depth.
        if (childFolderRefs.Count == 0) return 0;

        int maxDepth = 0;
        foreach (var childFolderId in childFolderRefs)
        {
            // Recurses once per descendant folder, issuing one query each.
            int childHeight = await CalculateSubtreeDepthAsync(childFolderId, versionId, dbContext, ct);
            maxDepth = Math.Max(maxDepth, 1 + childHeight);
        }

        return maxDepth;
    }

    /// <summary>
    /// Throws when moving the folder (with its descendants) under the target
    /// would push any item past the cap.
    /// </summary>
    public static async Task ValidateMoveDepthAsync(
        long? targetParentFolderId,
        long itemFolderId,
        long versionId,
        DocumentationDbContext dbContext,
        CancellationToken ct)
    {
        var targetDepth = await CalculateDepthAsync(targetParentFolderId, dbContext, ct);
        var itemSubtreeHeight = await CalculateSubtreeDepthAsync(itemFolderId, versionId, dbContext, ct);

        // Example: target depth 3 plus subtree height 1 gives 4, which is allowed; height 2 gives
        // 5 and throws.
        if (targetDepth + itemSubtreeHeight > MaxNestingDepth)
        {
            throw new ConflictException(
                $"Moving this folder would exceed the maximum nesting depth of {MaxNestingDepth} levels.",
                "MAX_NESTING_DEPTH_EXCEEDED");
        }
    }
}
