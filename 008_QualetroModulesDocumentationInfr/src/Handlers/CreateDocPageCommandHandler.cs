/*
 * Creates a documentation page in a version that DocMutationResolver resolves, and places it at
 * the end of its folder or the version root in the navigation tree. A special (non-Custom) page
 * type and a slug may each be used by only one non-deleted page per version; a ConflictException
 * is thrown otherwise. Both checks and the structured-content validation run before anything is
 * written. The page and its tree item are then saved in one transaction, so a missing parent
 * folder leaves no page behind.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocPage;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CreateDocPageCommandHandler : ICommandHandler<CreateDocPageCommand, CreateDocPageResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly StructuredContentValidator _structuredContentValidator;

    public CreateDocPageCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        StructuredContentValidator structuredContentValidator)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _structuredContentValidator = structuredContentValidator;
    }

    public async Task<CreateDocPageResult> Handle(CreateDocPageCommand request, CancellationToken cancellationToken)
    {
        // Only the resolved version is used; its Id scopes every query and insert below.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Enforce single special page per version
        if (request.PageType != DocPageType.Custom)
        {
            // Soft-deleted pages are ignored, so a deleted special page does not block creating a
            // new one of the same type.
            var existingSpecialPage = await _dbContext.DocPages
                .AnyAsync(p => p.DocVersionId == version.Id
                    && p.PageType == request.PageType
                    && !p.IsDeleted, cancellationToken);

            if (existingSpecialPage)
            {
                throw new ConflictException(
                    $"A {request.PageType} page already exists in this version. Specialized pages can only exist once per version.",
                    "DUPLICATE_SPECIAL_PAGE");
            }
        }

        _structuredContentValidator.Validate(request.PageType, request.StructuredContent);

        var page = DocPage.Create(version.Id, request.Title, request.Content, request.PageType, request.Slug);

        if (request.StructuredContent is not null)
        {
            page.UpdateStructuredContent(request.StructuredContent);
        }

        if (request.Icon is not null)
        {
            page.UpdateIcon(request.Icon);
        }

        page.SetCreated(request.CreatedByUserId);

        // Check if slug already exists in this version
        var existingSlug = await _dbContext.DocPages
            .AnyAsync(p => p.DocVersionId == version.Id && p.Slug == page.Slug && !p.IsDeleted, cancellationToken);

        // The check uses page.Slug, the value the entity holds after DocPage.Create, rather than
        // request.Slug.
        if (existingSlug)
        {
            throw new ConflictException($"A page with slug '{page.Slug}' already exists in this version.", "DUPLICATE_PAGE_SLUG");
        }

        // A retrying execution strategy requires a user-started transaction to run inside its
        // delegate, because the whole delegate may be run again as a unit.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.DocPages.Add(page);
            // The page is saved first so that page.Id is set before the tree item refers to it.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Resolve parent folder if ParentFolderPublicId is specified
            long? parentFolderId = null;
            if (request.ParentFolderPublicId.HasValue)
            {
                var parentFolder = await _dbContext.DocFolders
                    .Where(f => f.PublicId == request.ParentFolderPublicId.Value && f.DocVersionId == version.Id && !f.IsDeleted)
                    .Select(f => new { f.Id })
                    .FirstOrDefaultAsync(cancellationToken);

                // Throwing here disposes the transaction without committing it, which rolls back
                // the page insert above.
                if (parentFolder is null)
                    throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");

                parentFolderId = parentFolder.Id;
            }

            // Append at end: max sort order among siblings (or 0 if none)
            var maxSortOrder = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == version.Id && t.ParentFolderId == parentFolderId && !t.IsDeleted)
                .MaxAsync(t => (int?)t.SortOrder, cancellationToken);
            // When the target folder or root has no items, the max is null and the order becomes
            // 0. For siblings at 0, 1 and 4 it becomes 5. A null parentFolderId selects root-level
            // items.
            var nextSortOrder = (maxSortOrder ?? -1) + 1;

            var treeItem = DocTreeItem.CreateForPage(version.Id, page.Id, parentFolderId, nextSortOrder);
            treeItem.SetCreated(request.CreatedByUserId);
            _dbContext.DocTreeItems.Add(treeItem);
            await _dbContext.SaveChangesAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        });

        // The returned slug comes from the entity, which may differ from the slug that was
        // requested.
        return new CreateDocPageResult(page.PublicId, page.Slug);
    }
}
