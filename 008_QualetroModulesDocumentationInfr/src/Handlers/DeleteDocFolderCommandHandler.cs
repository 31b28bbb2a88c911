/*
 * Deletes a documentation folder together with everything under it in one version.
 * DocMutationResolver supplies the version, whose Id scopes the folder and tree-item lookups. The
 * folder's subtree is walked recursively through tree items by DeleteFolderChildrenAsync, then the
 * folder and its own tree item are deleted, and a single save persists every change.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocFolder;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteDocFolderCommandHandler : ICommandHandler<DeleteDocFolderCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteDocFolderCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteDocFolderCommand request, CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        var folder = await _dbContext.DocFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.DocVersionId == version.Id && !f.IsDeleted, cancellationToken);

        if (folder is null)
        {
            throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");
        }

        // Descendants are handled before the folder itself. All changes stay pending until the
        // save at the end, so a failure partway through persists none of them.
        await DeleteFolderChildrenAsync(_dbContext, version.Id, folder.Id, request.DeletedByUserId, cancellationToken);

        folder.Delete(request.DeletedByUserId);

        var folderTreeItem = await _dbContext.DocTreeItems
            .FirstOrDefaultAsync(t => t.DocVersionId == version.Id && t.Type == DocTreeItemType.Folder && t.ReferenceId == folder.Id && !t.IsDeleted, cancellationToken);
        // A missing tree item is tolerated, and the folder is still deleted.
        folderTreeItem?.Delete(request.DeletedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Depth-first walk over the tree items whose ParentFolderId is folderId. For folder A holding
    /// page P and subfolder B with page Q, the B item recurses first: Q's page and tree item are
    /// deleted, then B, then B's tree item. P and its item are handled in list order, and A itself
    /// is left to the caller.
    /// </summary>
    private async Task DeleteFolderChildrenAsync(DocumentationDbContext dbContext, long versionId, long folderId, long deletedByUserId, CancellationToken cancellationToken)
    {
        var childTreeItems = await dbContext.DocTreeItems
            .Where(t => t.DocVersionId == versionId && t.ParentFolderId == folderId && !t.IsDeleted)
            .ToListAsync(cancellationToken);

        foreach (var treeItem in childTreeItems)
        {
            switch (treeItem.Type)
            {
                case DocTreeItemType.Page:
                    var page = await dbContext.DocPages
                        .FirstOrDefaultAsync(p => p.Id == treeItem.ReferenceId && !p.IsDeleted, cancellationToken);
                    // If the referenced page is missing or already deleted, only its tree item is
                    // deleted below.
                    page?.Delete(deletedByUserId);
                    break;
                case DocTreeItemType.Folder:
                    var subFolder = await dbContext.DocFolders
                        .FirstOrDefaultAsync(f => f.Id == treeItem.ReferenceId && !f.IsDeleted, cancellationToken);
                    if (subFolder is not null)
                    {
                        await DeleteFolderChildrenAsync(dbContext, versionId, subFolder.Id, deletedByUserId, cancellationToken);
                        subFolder.Delete(deletedByUserId);
                    }
                    break;
            }

            // This runs for every child item, whatever its type and whether or not its referent
            // was found.
            treeItem.Delete(deletedByUserId);
        }
    }
}
