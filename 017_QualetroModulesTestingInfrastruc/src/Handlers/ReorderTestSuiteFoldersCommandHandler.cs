/*
 * Reorders the test suite folders that share one parent in a project, using each folder id's
 * position in the request as its new sort order. The project id is resolved first, and then the
 * optional parent folder is looked up within that project. All sibling folders under that parent,
 * or at root level when no parent is given, are loaded and matched by public id. They are then
 * updated and written in a single save.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ReorderTestSuiteFolders;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderTestSuiteFoldersCommandHandler : ICommandHandler<ReorderTestSuiteFoldersCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ReorderTestSuiteFoldersCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ReorderTestSuiteFoldersCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Stays null when no parent is given, and EF Core then translates the sibling comparison
        // into an IS NULL test, which selects root folders.
        long? parentFolderId = null;
        if (request.ParentFolderPublicId.HasValue)
        {
            // The lookup is scoped to projectId, so a folder id from another project is reported
            // as not found, and only Id is projected.
            var parent = await _dbContext.TestSuiteFolders
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (parent is null)
            {
                throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");
            }

            parentFolderId = parent.Id;
        }

        var folders = await _dbContext.TestSuiteFolders
            .Where(f => f.ProjectId == projectId && f.ParentFolderId == parentFolderId)
            .ToListAsync(cancellationToken);

        var foldersByPublicId = folders.ToDictionary(f => f.PublicId);

        for (var i = 0; i < request.FolderPublicIds.Count; i++)
        {
            // A folder under a different parent or in another project fails here, so no sort order
            // is saved.
            if (!foldersByPublicId.TryGetValue(request.FolderPublicIds[i], out var folder))
            {
                throw new NotFoundException(
                    $"Folder '{request.FolderPublicIds[i]}' not found in this parent.",
                    "TEST_SUITE_FOLDER_NOT_FOUND");
            }

            folder.UpdateSortOrder(i);
            folder.SetModified(request.ModifierUserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
