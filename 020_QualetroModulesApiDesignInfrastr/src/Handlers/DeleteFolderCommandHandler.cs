/*
 * Deletes a folder and every nested subfolder inside one editable version of an API specification,
 * after resolving the project from the organization. Handle looks up the project, specification,
 * version and folder in turn. Each lookup fails with a not-found error, or with a conflict if the
 * version is not mutable. It then gathers the folder subtree through the recursive helper.
 * Endpoints in those folders are taken out of them and the folders are deleted, with both changes
 * saved in one SaveChangesAsync call. An integration event is published only after that save
 * returns.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteFolder;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteFolderCommandHandler : ICommandHandler<DeleteFolderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public DeleteFolderCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task Handle(DeleteFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the key is projected, so the specification row itself is not loaded or tracked.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Ignoring the named Branch filter here, and in the later folder and endpoint queries,
        // includes rows that filter would otherwise hide.
        var folder = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(
                f => f.PublicId == request.FolderPublicId
                    && f.ApiSpecificationId == spec.Id
                    && f.SpecVersionId == version.Id,
                cancellationToken);

        if (folder is null)
            throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

        // The returned set always contains the folder itself plus all of its descendants within
        // this version.
        var folderIdsToDelete = await CollectFolderIdsToDeleteAsync(folder.Id, version.Id, cancellationToken);

        var endpoints = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.FolderId.HasValue && folderIdsToDelete.Contains(e.FolderId.Value))
            .ToListAsync(cancellationToken);

        // Endpoints are detached from the folders rather than deleted, so they remain in the
        // version with no folder.
        foreach (var endpoint in endpoints)
            endpoint.MoveToFolder(null);

        var foldersToDelete = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .Where(f => folderIdsToDelete.Contains(f.Id))
            .ToListAsync(cancellationToken);

        foreach (var f in foldersToDelete)
            f.Delete(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event carries the version, the entity kind, the folder's public id, the action and
        // the caller's SignalR connection id.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId, "folder", folder.PublicId, "deleted",
            _currentUser.SignalRConnectionId), cancellationToken);
    }

    /// <summary>
    /// Walks the tree depth-first with one query per folder. For example, with A holding B and C,
    /// and B holding D, the queries run for A, B, D and C, and the result is {A, B, D, C}.
    /// </summary>
    private async Task<HashSet<long>> CollectFolderIdsToDeleteAsync(
        long folderId,
        long versionId,
        CancellationToken cancellationToken)
    {
        var folderIds = new HashSet<long> { folderId };

        var childIds = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .Where(f => f.ParentFolderId == folderId && f.SpecVersionId == versionId)
            .Select(f => f.Id)
            .ToListAsync(cancellationToken);

        foreach (var childId in childIds)
        {
            var descendants = await CollectFolderIdsToDeleteAsync(childId, versionId, cancellationToken);
            folderIds.UnionWith(descendants);
        }

        return folderIds;
    }
}
