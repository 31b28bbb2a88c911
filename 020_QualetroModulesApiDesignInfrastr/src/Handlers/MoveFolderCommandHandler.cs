/*
 * Moves a folder within an API specification version, either under another folder or to the root,
 * then saves the change and publishes a change event. The handler resolves the project,
 * specification, version and folder in turn, each scoped to the one before, so an id from another
 * project or version is not found. Before anything is changed it rejects immutable versions, self
 * or descendant targets and name clashes. Every folder query bypasses the Branch query filter and
 * states its spec, version and branch conditions directly.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.MoveFolder;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class MoveFolderCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ICurrentUserService currentUser,
    IPublisher publisher) : ICommandHandler<MoveFolderCommand>
{
    public async Task Handle(MoveFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Immutability is checked before the folder lookup, so a locked version reports
        // VERSION_IMMUTABLE even when the folder id is wrong.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var folder = await dbContext.Folders.IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(
                f => f.PublicId == request.FolderPublicId
                    && f.ApiSpecificationId == spec.Id
                    && f.SpecVersionId == version.Id,
                cancellationToken);

        if (folder == null)
            throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

        // Null means the folder moves to the root. It stays null when no new parent id is given.
        long? newParentFolderId = null;

        if (request.NewParentFolderPublicId.HasValue)
        {
            // A self-move would also be caught by the cycle walk, because its first step matches
            // the folder's own id. This check returns the clearer error code without a query.
            if (request.NewParentFolderPublicId.Value == folder.PublicId)
                throw new ConflictException("Cannot move a folder into itself.", "CANNOT_MOVE_TO_SELF");

            // The branch condition confines moves to the folder's own branch. A target in another
            // branch reports PARENT_FOLDER_NOT_FOUND.
            var parentFolder = await dbContext.Folders.IgnoreQueryFilters(["Branch"])
                .Where(
                    f => f.PublicId == request.NewParentFolderPublicId.Value
                        && f.ApiSpecificationId == spec.Id
                        && f.SpecVersionId == version.Id
                        && f.BranchId == folder.BranchId)
                .Select(f => new { f.Id, f.PublicId })
                .FirstOrDefaultAsync(cancellationToken);

            if (parentFolder == null)
                throw new NotFoundException("Target folder not found.", "PARENT_FOLDER_NOT_FOUND");

            if (await WouldCreateCircularReferenceAsync(folder.Id, parentFolder.Id, cancellationToken))
                throw new ConflictException("Cannot move a folder into one of its own descendants.", "CIRCULAR_REFERENCE");

            newParentFolderId = parentFolder.Id;
        }

        // The clash check runs only when the parent actually changes. A null parent compares
        // against root-level folders. For example, moving "Users" to the root fails when the root
        // already holds a "Users" folder. The Id condition stops the folder from matching itself.
        if (newParentFolderId != folder.ParentFolderId
            && await dbContext.Folders.IgnoreQueryFilters(["Branch"])
                .Where(
                    f => f.SpecVersionId == version.Id
                        && f.BranchId == folder.BranchId
                        && f.ParentFolderId == newParentFolderId
                        && f.Name == folder.Name
                        && f.Id != folder.Id)
                .AnyAsync(cancellationToken))
        {
            throw new ConflictException($"A folder named '{folder.Name}' already exists in the target location.", "FOLDER_NAME_EXISTS");
        }

        folder.MoveTo(newParentFolderId);
        folder.SetModified(request.ModifierUserId);

        // The change is saved before publishing, so a failed save raises no event.
        await dbContext.SaveChangesAsync(cancellationToken);

        await publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId, "folder", folder.PublicId, "updated", currentUser.SignalRConnectionId), cancellationToken);
    }

    /// <summary>
    /// Walks parent links upward from the target and returns true if the moved folder is reached.
    /// For example, moving folder 5 under 9, where 9's parent is 7 and 7's parent is 5, visits 9,
    /// 7, then 5 and returns true. The walk ends with false at a root folder or when an id has no
    /// row.
    /// </summary>
    private async Task<bool> WouldCreateCircularReferenceAsync(long folderId, long newParentId, CancellationToken cancellationToken)
    {
        var currentId = (long?)newParentId;

        while (currentId.HasValue)
        {
            if (currentId == folderId)
                return true;

            var currentFolder = await dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.Id == currentId)
                .Select(f => new { f.ParentFolderId })
                .FirstOrDefaultAsync(cancellationToken);

            currentId = currentFolder?.ParentFolderId;
        }

        return false;
    }
}
