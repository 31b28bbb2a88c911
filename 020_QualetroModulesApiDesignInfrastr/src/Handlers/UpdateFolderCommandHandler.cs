/*
 * Updates a folder's name and icon inside an editable API specification version, guarded by
 * optimistic concurrency. The handler walks a chain of ownership checks: the project is resolved
 * within the organization, then the specification within the project, the version within the
 * specification and the folder within both, and each miss raises a not-found error. A rename is
 * refused when a sibling folder already uses that name. After saving, it publishes a change event
 * and returns the folder's new row version for the caller's next edit.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateFolder;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateFolderCommandHandler : ICommandHandler<UpdateFolderCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public UpdateFolderCommandHandler(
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

    public async Task<ConcurrencyResult> Handle(UpdateFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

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

        // A found version that is not mutable is rejected before the folder is even looked up.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // The "Branch" query filter is switched off so the folder is found whatever branch it sits
        // in; spec and version ids keep the lookup scoped.
        var folder = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(f =>
                f.PublicId == request.FolderPublicId &&
                f.ApiSpecificationId == spec.Id &&
                f.SpecVersionId == (long?)version.Id, cancellationToken);

        if (folder == null)
            throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

        // Comparison uses the trimmed name, so " Orders " against an existing "Orders" counts as
        // unchanged and skips the duplicate check.
        if (request.Name != null && request.Name.Trim() != folder.Name)
        {
            // Siblings are folders in the same version, branch and parent; the folder itself is
            // excluded.
            var nameExists = await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .AnyAsync(f =>
                    f.SpecVersionId == (long?)version.Id &&
                    f.BranchId == folder.BranchId &&
                    f.ParentFolderId == folder.ParentFolderId &&
                    f.Name == request.Name.Trim() &&
                    f.Id != folder.Id,
                    cancellationToken);

            if (nameExists)
                throw new ConflictException($"A folder named '{request.Name}' already exists in this location.", "FOLDER_NAME_EXISTS");
        }

        // Overwriting the tracked original value makes the save compare against the row version
        // the caller last read, not the one just loaded.
        _dbContext.Entry(folder).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        folder.Update(request.Name, request.Icon);
        folder.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Published only after the save succeeds, so listeners hear of committed changes only.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            EntityType: "folder",
            EntityPublicId: folder.PublicId,
            ChangeType: "updated",
            _currentUser.SignalRConnectionId), cancellationToken);

        return new ConcurrencyResult(folder.RowVersion);
    }
}
