/*
 * Applies an edit to one documentation page in a version that DocMutationResolver resolves as
 * mutable, and returns the page's refreshed detail. The handler loads the live page, rejects
 * missing or locked pages, and validates structured content against the page type. It snapshots a
 * revision only when a field differs, writes the new values and an optional new slug, then saves
 * under an optimistic row-version check. After the save, and only when something differed, it
 * publishes a content-changed event carrying the new row version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocPage;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateDocPageCommandHandler : ICommandHandler<UpdateDocPageCommand, DocPageDetailDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly StructuredContentValidator _structuredContentValidator;
    private readonly IPublisher _publisher;

    public UpdateDocPageCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        StructuredContentValidator structuredContentValidator,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _structuredContentValidator = structuredContentValidator;
        _publisher = publisher;
    }

    public async Task<DocPageDetailDto> Handle(
        UpdateDocPageCommand request,
        CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // The page must belong to the resolved version and not be soft-deleted, so a page id from
        // another version or a deleted page ends in PAGE_NOT_FOUND.
        var page = await _dbContext.DocPages
            .FirstOrDefaultAsync(
                p => p.PublicId == request.PagePublicId
                     && p.DocVersionId == version.Id
                     && !p.IsDeleted,
                cancellationToken);

        if (page is null)
            throw new NotFoundException("Page not found.", "PAGE_NOT_FOUND");

        if (page.IsLocked)
            throw new ConflictException("This page is locked. Unlock it to make changes.", "PAGE_LOCKED");

        // Validation runs before the snapshot and any mutation, so rejected content leaves both
        // the page and its revision history untouched.
        _structuredContentValidator.Validate(page.PageType, request.StructuredContent);

        // Detect whether the saving content actually differs from stored content
        var hasChanges = page.Title != request.Title.Trim()
                      || page.Content != (request.Content ?? string.Empty)
                      || page.StructuredContent != request.StructuredContent
                      || page.Icon != request.Icon?.Trim();

        // Capture revision BEFORE overwriting — skipped if content is unchanged
        if (hasChanges)
            await DocPageRevisionService.SnapshotAsync(
                _dbContext, page, request.ModifiedByUserId, coalesce: true, cancellationToken);

        // Null content is stored as an empty string, the same rule the change check uses, so a
        // null request against an empty page counts as unchanged and takes no snapshot.
        page.Update(request.Title, request.Content ?? string.Empty);
        page.UpdateStructuredContent(request.StructuredContent);
        page.UpdateIcon(request.Icon);

        // A null slug keeps the current one, and an identical slug skips the uniqueness query
        // entirely.
        if (request.Slug is not null && request.Slug != page.Slug)
        {
            // The page itself and deleted pages are excluded, so a slug held only by a deleted
            // page can be reused.
            var slugTaken = await _dbContext.DocPages
                .AnyAsync(
                    p => p.DocVersionId == version.Id
                         && p.Slug == request.Slug
                         && p.Id != page.Id
                         && !p.IsDeleted,
                    cancellationToken);

            if (slugTaken)
                throw new ConflictException(
                    $"A page with slug '{request.Slug}' already exists in this version.",
                    "DUPLICATE_PAGE_SLUG");

            page.SetSlug(request.Slug);
        }

        page.SetModified(request.ModifiedByUserId);

        // Overriding the original RowVersion makes Entity Framework compare the client's value in
        // the update, so when RowVersion is a concurrency token a stale value fails the save
        // instead of overwriting newer edits.
        if (request.ExpectedRowVersion is not null)
            _dbContext.Entry(page).Property(p => p.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Saving first means the event and the returned DTO see the row version produced by this
        // write.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Announce content changes only when content actually changed
        if (hasChanges)
            await _publisher.Publish(
                new DocPageContentChangedIntegrationEvent(
                    page.PublicId,
                    Convert.ToBase64String(page.RowVersion)),
                cancellationToken);

        // The row version is Base64-encoded here, the same encoding the published event uses.
        return new DocPageDetailDto(
            page.PublicId,
            page.Title,
            page.Slug,
            page.Content,
            page.PageType,
            page.StructuredContent,
            page.Icon,
            page.CreatedAt,
            page.ModifiedAt,
            Convert.ToBase64String(page.RowVersion),
            page.IsLocked);
    }
}
