/*
 * Creates a documentation folder in a version that the resolver returns as mutable, then appends
 * the folder to the end of its parent's children in the tree. The folder row is saved first so
 * that its generated Id can be referenced by the new tree item. The folder insert, the parent
 * lookup and the tree-item insert all run in one transaction under the context's execution
 * strategy. A failure, such as a missing parent, therefore discards the folder row as well. The
 * folder's public ID and slug are returned.
 */
using MediatR;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocFolder;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CreateDocFolderCommandHandler : ICommandHandler<CreateDocFolderCommand, CreateDocFolderResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateDocFolderCommandHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<CreateDocFolderResult> Handle(CreateDocFolderCommand request, CancellationToken cancellationToken)
    {
        var (projectId, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext,
            _projectsDbContext,
            request.ProjectPublicId,
            request.DocumentationPublicId,
            request.VersionPublicId,
            cancellationToken);

        // Sections are allowed only at root level, and this is rejected before anything is
        // written.
        if (request.IsSection && request.ParentFolderPublicId is not null)
        {
            throw new ValidationException("Only root-level folders can be marked as sections.", "SECTION_REQUIRES_ROOT_LEVEL");
        }

        var folder = DocFolder.Create(version.Id, request.Name, request.Icon, request.Description, request.IsSection, request.Slug);
        folder.SetCreated(request.CreatedByUserId);

        // Uniqueness is checked on the slug as produced by DocFolder.Create, and only among
        // non-deleted folders of the same version.
        var duplicateSlug = await _dbContext.DocFolders
            .AnyAsync(f => f.DocVersionId == version.Id && f.Slug == folder.Slug && !f.IsDeleted, cancellationToken);

        if (duplicateSlug)
        {
            throw new ConflictException($"A folder with slug '{folder.Slug}' already exists in this version.", "DUPLICATE_FOLDER_SLUG");
        }

        // A user transaction has to sit inside the execution strategy's delegate so that a
        // retrying strategy can replay the whole unit.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.DocFolders.Add(folder);
            // This first save assigns folder.Id, which CreateForFolder needs below.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Look up parent folder row by public ID
            long? parentFolderId = null;
            if (request.ParentFolderPublicId is not null)
            {
                var parentFolder = await _dbContext.DocFolders
                    .Where(f => f.PublicId == request.ParentFolderPublicId.Value
                        && f.DocVersionId == version.Id
                        && !f.IsDeleted)
                    .Select(f => new { f.Id })
                    .FirstOrDefaultAsync(cancellationToken);

                if (parentFolder is null)
                {
                    throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");
                }

                parentFolderId = parentFolder.Id;
            }

            // With no live siblings the max is null and defaults to -1, so the first child gets 0.
            // With siblings at 0, 1 and 4, the new item gets 5. A null parentFolderId selects
            // root-level items.
            var maxSortOrder = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == version.Id && t.ParentFolderId == parentFolderId && !t.IsDeleted)
                .MaxAsync(t => (int?)t.SortOrder, cancellationToken) ?? -1;

            var treeItem = DocTreeItem.CreateForFolder(version.Id, folder.Id, parentFolderId, maxSortOrder + 1);
            treeItem.SetCreated(request.CreatedByUserId);
            _dbContext.DocTreeItems.Add(treeItem);

            await _dbContext.SaveChangesAsync(cancellationToken);
            // Without this commit, disposing the transaction would roll back both inserts.
            await transaction.CommitAsync(cancellationToken);
        });

        return new CreateDocFolderResult(folder.PublicId, folder.Slug);
    }
}
