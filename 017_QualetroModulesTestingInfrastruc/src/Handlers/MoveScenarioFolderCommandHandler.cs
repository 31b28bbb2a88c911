/*
 * Moves a scenario folder under another folder of the same project, or to the root when no new
 * parent is given. Handle resolves the project for the organization and loads the folder. It then
 * validates the target: it must not be the folder itself, must exist in the project, and must not
 * be one of the folder's descendants. When the parent actually changes, it checks that no sibling
 * has the same name, then applies MoveTo, stamps the modifier and saves.
 * WouldCreateCircularReferenceAsync supplies the descendant check by walking parent links upward.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.MoveScenarioFolder;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Reparents a Scenario folder in its explorer tree, or moves it to the project root.
/// </summary>
public class MoveScenarioFolderCommandHandler : ICommandHandler<MoveScenarioFolderCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public MoveScenarioFolderCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(MoveScenarioFolderCommand request, CancellationToken cancellationToken)
    {
        // Both folder lookups filter by this id, so a folder or target folder from another project
        // is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var folder = await _dbContext.ScenarioFolders
            .FirstOrDefaultAsync(
                f => f.PublicId == request.FolderPublicId && f.ProjectId == projectId,
                cancellationToken);

        if (folder == null)
        {
            throw new NotFoundException("Folder not found.", "SCENARIO_FOLDER_NOT_FOUND");
        }

        // Stays null when the request names no parent, which moves the folder to the root.
        long? newParentFolderId = null;

        if (request.NewParentFolderPublicId is { } parentPublicId)
        {
            // Checked by public id before any query, so this case gets its own error code,
            // although the ancestor walk would also reject it.
            if (parentPublicId == folder.PublicId)
            {
                throw new ConflictException(
                    "Cannot move a folder into itself.",
                    "CANNOT_MOVE_TO_SELF");
            }

            var parentFolder = await _dbContext.ScenarioFolders
                .Where(f => f.PublicId == parentPublicId && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (parentFolder == null)
            {
                throw new NotFoundException("Target folder not found.", "PARENT_FOLDER_NOT_FOUND");
            }

            if (await WouldCreateCircularReferenceAsync(folder.Id, parentFolder.Id, cancellationToken))
            {
                throw new ConflictException(
                    "Cannot move a folder into one of its own descendants.",
                    "CIRCULAR_REFERENCE");
            }

            newParentFolderId = parentFolder.Id;
        }

        // A move to the current parent, including root to root, skips the name check but is still
        // stamped as modified and saved.
        if (newParentFolderId != folder.ParentFolderId)
        {
            var nameConflict = await _dbContext.ScenarioFolders
                .AnyAsync(
                    f => f.ProjectId == projectId
                        && f.ParentFolderId == newParentFolderId
                        && f.Id != folder.Id
                        && f.Name == folder.Name,
                    cancellationToken);

            if (nameConflict)
            {
                throw new ConflictException(
                    $"A folder named '{folder.Name}' already exists in the target location.",
                    "SCENARIO_FOLDER_NAME_EXISTS");
            }
        }

        folder.MoveTo(newParentFolderId);
        folder.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task<bool> WouldCreateCircularReferenceAsync(
        long folderId,
        long newParentId,
        CancellationToken cancellationToken)
    {
        // For example, with 5 → 8 → 12 as parent → child, moving 5 under 12 visits 12, then 8,
        // then 5, which matches and returns true. The walk ends at a root (a null parent) or at an
        // id with no row, since FirstOrDefaultAsync then yields null.
        var currentId = (long?)newParentId;

        while (currentId.HasValue)
        {
            if (currentId.Value == folderId)
            {
                return true;
            }

            currentId = await _dbContext.ScenarioFolders
                .Where(f => f.Id == currentId)
                .Select(f => f.ParentFolderId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return false;
    }
}
