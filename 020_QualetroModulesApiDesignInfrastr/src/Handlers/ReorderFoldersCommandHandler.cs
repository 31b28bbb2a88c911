/*
 * Reorders a set of sibling folders inside one editable spec version, setting each folder's sort
 * order to its position in the requested list. The handler resolves the project, then the spec
 * within that project, then the version within that spec, and rejects versions that are not
 * mutable before it touches any folder. Matching folders are loaded in one query, changed in
 * memory and saved together, and then a single change event is published for the version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ReorderFolders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ReorderFoldersCommandHandler : ICommandHandler<ReorderFoldersCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public ReorderFoldersCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task Handle(ReorderFoldersCommand request, CancellationToken cancellationToken)
    {
        // An empty list returns at once, so no lookups, errors or event happen.
        if (request.FolderPublicIds.Count == 0)
        {
            return;
        }

        // Resolve project and validate version is mutable
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // The version is looked up by both its public id and the resolved spec's id, so a version
        // belonging to another spec is reported as not found.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        if (!version.IsMutable)
        {
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE");
        }

        // Resolve parent folder (null for root-level reorder)
        long? parentFolderId = null;
        if (request.ParentFolderPublicId.HasValue)
        {
            // The named "Branch" query filter is skipped here and in the sibling query below, so
            // both queries see the same rows; the parent must belong to the same spec and version.
            var parentFolder = await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value
                    && f.ApiSpecificationId == spec.Id
                    && f.SpecVersionId == version.Id)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (parentFolder is null)
            {
                throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");
            }

            parentFolderId = parentFolder.Id;
        }

        // Load all sibling folders for batch update
        var siblings = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .Where(f => f.SpecVersionId == version.Id
                && f.ParentFolderId == parentFolderId
                && request.FolderPublicIds.Contains(f.PublicId))
            .ToListAsync(cancellationToken);

        var siblingMap = siblings.ToDictionary(f => f.PublicId);

        // Sort order is the index in the request list: [C, A, B] gives C=0, A=1, B=2. Ids with no
        // matching sibling are skipped but still use up their index, so [C, X, B] gives C=0, B=2.
        for (int i = 0; i < request.FolderPublicIds.Count; i++)
        {
            var publicId = request.FolderPublicIds[i];
            if (siblingMap.TryGetValue(publicId, out var folder))
            {
                folder.UpdateSortOrder(i);
                // The modifier comes from the request, not from the current user service.
                folder.SetModified(request.ModifierUserId);
            }
        }

        // Saving comes before publishing, so if the save throws, no event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event names only one folder: the first requested id that matched a loaded sibling.
        var firstPublicId = request.FolderPublicIds
            .Where(siblingMap.ContainsKey)
            .Select(id => (Guid?)id)
            .FirstOrDefault();

        // When no requested id matched, nothing was changed and no event is published.
        if (firstPublicId.HasValue)
        {
            await _publisher.Publish(
                new EntityChangedIntegrationEvent(
                    request.VersionPublicId,
                    "folder",
                    firstPublicId.Value,
                    "updated",
                    _currentUser.SignalRConnectionId),
                cancellationToken);
        }
    }
}
