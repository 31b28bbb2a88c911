/*
 * Moves a test-suite folder to a new parent folder within the same project, or to the project root
 * when no parent is given. The project's internal id is resolved from the projects database, and
 * every folder lookup is limited to that project. Before any change, the handler rejects four
 * cases: a moved folder that is not found, a move into itself, a move under one of its own
 * descendants, and a name already used by a sibling at the destination. The move and the modifier
 * audit are then saved together in one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.MoveTestSuiteFolder;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class MoveTestSuiteFolderCommandHandler
    : ICommandHandler<MoveTestSuiteFolderCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public MoveTestSuiteFolderCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(MoveTestSuiteFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var folder = await _dbContext.TestSuiteFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.ProjectId == projectId, cancellationToken);

        if (folder is null)
        {
            throw new NotFoundException("Folder not found.", "TEST_SUITE_FOLDER_NOT_FOUND");
        }

        // Stays null when the request has no parent id, which means the folder moves to the root.
        long? newParentFolderId = null;
        if (request.NewParentFolderPublicId.HasValue)
        {
            // Compares public ids before any query, so a move into itself fails without a database
            // round trip.
            if (request.NewParentFolderPublicId.Value == folder.PublicId)
            {
                throw new ConflictException("Cannot move a folder into itself.", "CANNOT_MOVE_TO_SELF");
            }

            var parentFolder = await _dbContext.TestSuiteFolders
                .Where(f => f.PublicId == request.NewParentFolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (parentFolder is null)
            {
                throw new NotFoundException("Target folder not found.", "PARENT_FOLDER_NOT_FOUND");
            }

            // Check circular reference
            if (await WouldCreateCircularReferenceAsync(folder.Id, parentFolder.Id, cancellationToken))
            {
                throw new ConflictException("Cannot move a folder into one of its own descendants.", "CIRCULAR_REFERENCE");
            }
            
            newParentFolderId = parentFolder.Id;
        }

        // Check for duplicate name in target location
        if (newParentFolderId != folder.ParentFolderId)
        {
            var nameExistsInTarget = await _dbContext.TestSuiteFolders
                .AnyAsync(f => f.ProjectId == projectId
                    && f.ParentFolderId == newParentFolderId
                    && f.Id != folder.Id
                    && f.Name == folder.Name,
                    cancellationToken);

            if (nameExistsInTarget)
            {
                throw new ConflictException(
                    $"A folder named '{folder.Name}' already exists in the target location.",
                    "TEST_SUITE_FOLDER_NAME_EXISTS");
            }
        }

        folder.MoveTo(newParentFolderId);
        
        // Update audit: set the user who modified the folder
        folder.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Walks up the ancestor chain from the proposed parent, one query per level. For example,
    /// moving folder 5 under folder 9, whose parent is 5, reaches 5 on the second step and returns
    /// true. The walk returns false when it reaches a folder with no parent or an id with no
    /// matching row.
    /// </summary>
    private async Task<bool> WouldCreateCircularReferenceAsync(long folderId, long newParentId, CancellationToken cancellationToken)
    {
        var currentId = (long?)newParentId;
        
        while (currentId.HasValue)
        {
            if (currentId == folderId)
            {
                return true;
            }
            
            currentId = await _dbContext.TestSuiteFolders
                .Where(f => f.Id == currentId)
                .Select(f => f.ParentFolderId)
                .FirstOrDefaultAsync(cancellationToken);
        }
        
        return false;
    }
}
