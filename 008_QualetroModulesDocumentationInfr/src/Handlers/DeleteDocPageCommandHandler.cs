/*
 * Deletes one page of a documentation version. DocMutationResolver yields the version, and the
 * page is looked up by public id within it. The page and its Page-type tree item are then deleted
 * and saved together.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocPage;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteDocPageCommandHandler : ICommandHandler<DeleteDocPageCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteDocPageCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteDocPageCommand request, CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Scoping by version.Id means a page public id from another version, or an already deleted
        // page, ends in PAGE_NOT_FOUND.
        var page = await _dbContext.DocPages
            .FirstOrDefaultAsync(p => p.PublicId == request.PagePublicId && p.DocVersionId == version.Id && !p.IsDeleted, cancellationToken);

        if (page is null)
        {
            throw new NotFoundException("Page not found.", "PAGE_NOT_FOUND");
        }

        page.Delete(request.DeletedByUserId);

        // The tree item is matched by the page's internal Id, not its public id; if none is found,
        // only the page is deleted.
        var treeItem = await _dbContext.DocTreeItems
            .FirstOrDefaultAsync(t => t.DocVersionId == version.Id && t.Type == DocTreeItemType.Page && t.ReferenceId == page.Id && !t.IsDeleted, cancellationToken);
        treeItem?.Delete(request.DeletedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
