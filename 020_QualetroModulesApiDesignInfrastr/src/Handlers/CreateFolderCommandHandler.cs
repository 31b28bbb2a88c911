/*
 * Creates a folder inside a mutable version of an API specification and returns it as a DTO. The
 * handler resolves the project within the organization, then narrows step by step to the
 * specification, version and branch, throwing a not-found or conflict error as soon as one is
 * missing or the version is immutable. It rejects a sibling with the same trimmed name, appends
 * the folder after its siblings' highest sort order, saves it, and only then publishes a change
 * event tagged with the caller's connection id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateFolder;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateFolderCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser)
    : ICommandHandler<CreateFolderCommand, FolderDto>
{
    public async Task<FolderDto> Handle(CreateFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // The lookup is scoped to the resolved project, so a spec public id that belongs to
        // another project is reported as not found.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId
                     && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // This check comes before any write, so no folder is ever added to a version that is not
        // mutable.
        if (!version.IsMutable)
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE");

        var versionId = version.Id;
        // The resolved branch id scopes every folder query below, which is why those queries drop
        // the "Branch" query filter and match on BranchId explicitly.
        var branchId = await SpecBranchResolver.ResolveBranchIdAsync(
            dbContext,
            request.BranchPublicId,
            versionId,
            spec.Id,
            cancellationToken);

        long? parentFolderId = null;
        Guid? parentFolderPublicId = null;
        // Without a parent, parentFolderId stays null and the folder goes at the root; EF Core
        // turns the null comparisons below into IS NULL checks, so they match root-level siblings.
        if (request.ParentFolderPublicId.HasValue)
        {
            var parent = await dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value
                         && f.ApiSpecificationId == spec.Id
                         && f.SpecVersionId == versionId
                         && f.BranchId == branchId)
                .Select(f => new { f.Id, f.PublicId })
                .FirstOrDefaultAsync(cancellationToken);

            if (parent is null)
                throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");

            parentFolderId = parent.Id;
            parentFolderPublicId = parent.PublicId;
        }

        // Folder names must be unique among siblings that share the same version, branch and
        // parent.
        var duplicateExists = await dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(f => f.SpecVersionId == versionId
                        && f.ParentFolderId == parentFolderId
                        && f.BranchId == branchId
                        && f.Name == request.Name.Trim(), cancellationToken);

        if (duplicateExists)
            throw new ConflictException(
                $"A folder named '{request.Name}' already exists in this location.",
                "FOLDER_NAME_EXISTS");

        // Siblings with sort orders 0, 1 and 4 give a max of 4, so the new folder gets 5. With no
        // siblings the max is null and becomes -1, so the first folder gets 0.
        var maxSortOrder = await dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .Where(f => f.SpecVersionId == versionId
                     && f.ParentFolderId == parentFolderId
                     && f.BranchId == branchId)
            .MaxAsync(f => (int?)f.SortOrder, cancellationToken) ?? -1;

        var folder = Folder.Create(
            spec.Id, request.Name, request.Icon,
            parentFolderId, sortOrder: maxSortOrder + 1,
            specVersionId: versionId, branchId: branchId);
        folder.SetCreated(request.CreatorUserId);

        dbContext.Folders.Add(folder);
        await dbContext.SaveChangesAsync(cancellationToken);
        // The event is published only after the save succeeds, so listeners never hear of a folder
        // that was not stored.
        await publisher.Publish(
            new EntityChangedIntegrationEvent(
                request.VersionPublicId,
                "folder",
                folder.PublicId,
                "created",
                currentUser.SignalRConnectionId),
            cancellationToken);

        // The client receives the parent's public id rather than its internal key, and the
        // RowVersion bytes are Base64-encoded.
        return new FolderDto(
            folder.PublicId, folder.Name, folder.Icon,
            parentFolderPublicId, folder.SortOrder, 0, 0,
            folder.CreatedAt, folder.ModifiedAt,
            Convert.ToBase64String(folder.RowVersion));
    }
}
