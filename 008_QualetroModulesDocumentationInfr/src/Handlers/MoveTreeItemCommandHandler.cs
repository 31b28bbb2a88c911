/*
 * Moves a documentation tree item to another folder, or to the top level when no target folder is
 * given, inside the version that DocMutationResolver resolves. The item and the target folder are
 * only matched when they belong to that version and are not deleted. If the parent is unchanged,
 * the handler returns without validating or saving. A folder cannot be moved into itself or into
 * one of its descendants, which is found by walking parent links upward, and the move must pass
 * DocTreeDepthValidator. A moved item is placed after the last sibling in its new folder and saved
 * once.
 */
using System.Linq.Expressions;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.MoveTreeItem;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class MoveTreeItemCommandHandler : ICommandHandler<MoveTreeItemCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public MoveTreeItemCommandHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(MoveTreeItemCommand request, CancellationToken cancellationToken)
    {
        // Only the version is used; its Id scopes every later query, so ids from other versions
        // never match.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        var item = await _dbContext.DocTreeItems
            .FirstOrDefaultAsync(t => t.PublicId == request.TreeItemPublicId
                && t.DocVersionId == version.Id
                && !t.IsDeleted, cancellationToken);

        if (item == null)
        {
            throw new NotFoundException("Tree item not found.", "TREE_ITEM_NOT_FOUND");
        }

        // Null stands for the top level of the version tree and is compared directly with
        // item.ParentFolderId below.
        long? targetFolderId = null;
        if (request.TargetFolderPublicId != null)
        {
            var targetFolder = await _dbContext.DocFolders
                .Where(f => f.PublicId == request.TargetFolderPublicId.Value && f.DocVersionId == version.Id && !f.IsDeleted)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (targetFolder == null)
            {
                throw new NotFoundException("Target folder not found.", "TARGET_FOLDER_NOT_FOUND");
            }

            targetFolderId = targetFolder.Id;
        }

        if (item.ParentFolderId != targetFolderId)
        {
            if (item.Type == DocTreeItemType.Folder)
            {
                // For folder items, ReferenceId is compared with folder ids, the same ids that
                // ParentFolderId holds.
                if (targetFolderId == item.ReferenceId)
                {
                    throw new ConflictException("Cannot move a folder into itself.", "CIRCULAR_REFERENCE");
                }

                // The ancestor walk only runs when there is a target folder, because the top level
                // cannot be a descendant.
                if (targetFolderId.HasValue &&
                    await WouldCreateCircularReferenceAsync(item.ReferenceId, targetFolderId.Value, version.Id, cancellationToken))
                {
                    throw new ConflictException("Cannot move a folder into one of its own descendants.", "CIRCULAR_REFERENCE");
                }

                await DocTreeDepthValidator.ValidateMoveDepthAsync(
                    targetFolderId, item.ReferenceId, version.Id, _dbContext, cancellationToken);
            }

            // The int? cast makes MaxAsync return null for an empty destination, so the item gets
            // sort order 0; with siblings ordered 0 to 4, it gets 5.
            int maxOrder = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == version.Id && t.ParentFolderId == targetFolderId && !t.IsDeleted)
                .MaxAsync(t => (int?)t.SortOrder, cancellationToken) ?? -1;

            item.Move(targetFolderId, maxOrder + 1);
            item.SetModified(request.ModifierUserId);

            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Follows ParentFolderId upward from the target until it meets the moved folder or runs out of
    /// parents. For example, moving folder 3 into folder 7, where 7's parent is 5 and 5's parent is
    /// 3, visits 7, then 5, then 3 and returns true.
    /// </summary>
    private async Task<bool> WouldCreateCircularReferenceAsync(long movedFolderId, long targetFolderId, long versionId, CancellationToken ct)
    {
        long? currentFolderId = targetFolderId;

        while (currentFolderId.HasValue)
        {
            if (currentFolderId == movedFolderId)
                return true;

            var currentFolder = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == versionId
                    && t.Type == DocTreeItemType.Folder
                    && t.ReferenceId == currentFolderId.Value
                    && !t.IsDeleted)
                .Select(t => new { t.ParentFolderId })
                .FirstOrDefaultAsync(ct);

            // A missing or deleted ancestor ends the walk and is treated as no cycle.
            if (currentFolder == null)
                break;

            currentFolderId = currentFolder.ParentFolderId;
        }

        return false;
    }
}
