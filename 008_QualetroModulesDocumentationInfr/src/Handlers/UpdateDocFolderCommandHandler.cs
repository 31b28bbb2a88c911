using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocFolder;
using Qualetro.Modules.Documentation.Application.Queries.GetDocTree;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Renames a folder of an editable version and/or sets its icon, description, slug or section
/// flag. A null field keeps its value (DocFolder.Update), an empty icon or description clears it.
/// Returns the folder as saved, with its new RowVersion encoded as Base64.
/// </summary>
public class UpdateDocFolderCommandHandler : ICommandHandler<UpdateDocFolderCommand, DocTreeFolderDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateDocFolderCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DocTreeFolderDto> Handle(UpdateDocFolderCommand request, CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        var folder = await _dbContext.DocFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.DocVersionId == version.Id && !f.IsDeleted, cancellationToken);

        if (folder is null)
            throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

        // Sections must sit at the top level of a version, as on create.
        if (request.IsSection == true && !folder.IsSection)
        {
            var parentFolderId = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == version.Id && t.Type == DocTreeItemType.Folder
                    && t.ReferenceId == folder.Id && !t.IsDeleted)
                .Select(t => t.ParentFolderId)
                .FirstOrDefaultAsync(cancellationToken);

            if (parentFolderId is not null)
                throw new ValidationException("Only root-level folders can be marked as sections.", "SECTION_REQUIRES_ROOT_LEVEL");
        }

        folder.Update(request.Name, request.Icon, request.Description, request.IsSection);

        // A null slug keeps the current one; deleted folders do not count as duplicates.
        var slug = request.Slug?.Trim();
        if (slug is not null && slug != folder.Slug)
        {
            var slugTaken = await _dbContext.DocFolders
                .AnyAsync(f => f.DocVersionId == version.Id && f.Slug == slug && f.Id != folder.Id && !f.IsDeleted, cancellationToken);

            if (slugTaken)
                throw new ConflictException($"A folder with slug '{slug}' already exists in this version.", "DUPLICATE_FOLDER_SLUG");

            folder.SetSlug(slug);
        }

        folder.SetModified(request.ModifiedByUserId);

        // Comparing against the client's copy makes the save fail as a concurrency conflict when
        // someone else changed the folder since it was loaded.
        if (request.ExpectedRowVersion is not null)
            _dbContext.Entry(folder).Property(f => f.RowVersion).OriginalValue = request.ExpectedRowVersion;

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Children are not listed here; get_doc_tree returns the folder's contents.
        return new DocTreeFolderDto(
            folder.PublicId,
            folder.Name,
            folder.Slug,
            folder.Icon,
            folder.IsSection,
            new List<DocTreeNodeDto>(),
            Convert.ToBase64String(folder.RowVersion));
    }
}
