/*
 * Restores a documentation page to the title, content, structured content and icon held in one of
 * its revisions, and returns the updated page detail. It resolves a mutable version, then loads
 * the undeleted page in that version and rejects it if it is locked. Next it loads the revision,
 * which must belong to that page. The current state is captured as a revision before being
 * overwritten. After saving, it publishes a content-changed event carrying the new row version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.RestoreDocPageRevision;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class RestoreDocPageRevisionCommandHandler : ICommandHandler<RestoreDocPageRevisionCommand, DocPageDetailDto>
{
	private readonly DocumentationDbContext _dbContext;
	private readonly ProjectsDbContext _projectsDbContext;
	private readonly IPublisher _publisher;

	public RestoreDocPageRevisionCommandHandler(DocumentationDbContext dbContext,
	                                            ProjectsDbContext projectsDbContext,
	                                            IPublisher publisher)
	{
		_dbContext = dbContext;
		_projectsDbContext = projectsDbContext;
		_publisher = publisher;
	}

	public async Task<DocPageDetailDto> Handle(RestoreDocPageRevisionCommand request, CancellationToken cancellationToken)
	{
		var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
			_dbContext, _projectsDbContext,
			request.ProjectPublicId, request.DocumentationPublicId,
			request.VersionPublicId, cancellationToken);

		// The page is loaded tracked so that the Update calls below are persisted by
		// SaveChangesAsync.
		var page = await _dbContext.DocPages
		                           .FirstOrDefaultAsync(
			                            p => p.PublicId == request.PagePublicId && p.DocVersionId == version.Id && !p.IsDeleted,
			                            cancellationToken);

		if (page is null)
			throw new NotFoundException("Page not found.", "PAGE_NOT_FOUND");

		// The lock is checked before the revision lookup, so a locked page fails with a conflict
		// even when the revision id is unknown.
		if (page.IsLocked)
			throw new ConflictException("This page is locked. Unlock it to make changes.", "PAGE_LOCKED");

		// The revision only supplies values, so it is read untracked. Matching on DocPageId makes
		// a revision of another page report as not found.
		var revision = await _dbContext.DocPageRevisions
		                               .AsNoTracking()
		                               .FirstOrDefaultAsync(
			                                r => r.PublicId == request.RevisionPublicId && r.DocPageId == page.Id,
			                                cancellationToken);

		if (revision is null)
			throw new NotFoundException("Revision not found.", "REVISION_NOT_FOUND");

		// Snapshot current state before restoring
		await DocPageRevisionService.SnapshotAsync(
			_dbContext, page, request.ModifiedByUserId, coalesce: false, cancellationToken);

		page.Update(revision.Title, revision.Content);
		page.UpdateStructuredContent(revision.StructuredContent);
		page.UpdateIcon(revision.Icon);
		page.SetModified(request.ModifiedByUserId);

		await _dbContext.SaveChangesAsync(cancellationToken);

		// The event is published only after the save succeeds, so it and the returned DTO carry
		// the row version as it stands after this save.
		await _publisher.Publish(new DocPageContentChangedIntegrationEvent(
			                         page.PublicId,
			                         Convert.ToBase64String(page.RowVersion)),
		                         cancellationToken);

		// The DTO is built from the tracked page in memory rather than re-queried.
		return new DocPageDetailDto(
			Id: page.PublicId,
			Title: page.Title,
			Slug: page.Slug,
			Content: page.Content,
			PageType: page.PageType,
			StructuredContent: page.StructuredContent,
			Icon: page.Icon,
			CreatedAt: page.CreatedAt,
			ModifiedAt: page.ModifiedAt,
			RowVersion: Convert.ToBase64String(page.RowVersion),
			IsLocked: page.IsLocked);
	}
}
