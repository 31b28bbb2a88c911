/*
 * Reorders the undeleted tree items at one level of a mutable documentation version, either inside
 * a folder or at the version root. Each item's sort order becomes its position in the requested
 * list. It resolves the version, maps the optional parent folder public id to an internal id, and
 * loads that level's siblings. All changes are then written in a single save.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.ReorderTreeItems;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class ReorderTreeItemsCommandHandler : ICommandHandler<ReorderTreeItemsCommand>
{
	private readonly DocumentationDbContext _dbContext;
	private readonly ProjectsDbContext _projectsDbContext;

	public ReorderTreeItemsCommandHandler(DocumentationDbContext dbContext,
	                                      ProjectsDbContext projectsDbContext)
	{
		_dbContext = dbContext;
		_projectsDbContext = projectsDbContext;
	}

	public async Task Handle(ReorderTreeItemsCommand request, CancellationToken cancellationToken)
	{
		// An empty list returns before any lookup, so even unknown project or version ids raise no
		// error.
		if (request.ItemPublicIds.Count == 0)
			return;

		var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
			_dbContext, _projectsDbContext,
			request.ProjectPublicId, request.DocumentationPublicId,
			request.VersionPublicId, cancellationToken);

		// This stays null when no parent folder is given, so the sibling query matches items with
		// a null ParentFolderId, which are the root-level items.
		long? parentFolderId = null;

		if (request.ParentFolderPublicId is not null)
		{
			var folderInternal = await _dbContext.DocFolders
			                                     .Where(f => f.PublicId == request.ParentFolderPublicId
			                                                 && f.DocVersionId == version.Id
			                                                 && !f.IsDeleted)
			                                     .Select(f => new { f.Id })
			                                     .FirstOrDefaultAsync(cancellationToken);

			if (folderInternal is null)
				throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");

			parentFolderId = folderInternal.Id;
		}

		// Fetch siblings at the target level
		var items = await _dbContext.DocTreeItems
		                            .Where(t => t.DocVersionId == version.Id
		                                        && t.ParentFolderId == parentFolderId
		                                        && !t.IsDeleted)
		                            .ToListAsync(cancellationToken);

		// Only these siblings are indexed, so an id that belongs to another level or version
		// cannot be reordered by this request.
		var itemsByPublicId = items.ToDictionary(t => t.PublicId);

		// Assign the new sort order
		for (var i = 0; i < request.ItemPublicIds.Count; i++)
		{
			// Unknown ids are skipped without error, but the index still advances: for [A, X, B]
			// with X unknown, A gets 0 and B gets 2. Siblings left out of the list keep their old
			// sort order.
			if (!itemsByPublicId.TryGetValue(request.ItemPublicIds[i], out var treeItem))
				continue;

			treeItem.Reorder(i);
			treeItem.SetModified(request.ModifierUserId);
		}

		await _dbContext.SaveChangesAsync(cancellationToken);
	}
}
