/*
 * Locks or unlocks one documentation page and returns its full detail. DocMutationResolver
 * supplies the version from the project, portal and version ids. The page is looked up inside that
 * version, its lock flag and modifier are set, and the change is saved. The page is then mapped to
 * a DocPageDetailDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.SetDocPageLock;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SetDocPageLockCommandHandler : ICommandHandler<SetDocPageLockCommand, DocPageDetailDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SetDocPageLockCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DocPageDetailDto> Handle(
        SetDocPageLockCommand request,
        CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Scoping the lookup to the resolved version's Id means a page id from another version, or
        // a soft-deleted page, yields PAGE_NOT_FOUND.
        var page = await _dbContext.DocPages
            .FirstOrDefaultAsync(p => p.PublicId == request.PagePublicId && p.DocVersionId == version.Id && !p.IsDeleted, cancellationToken);

        if (page == null)
            throw new NotFoundException("Page not found.", "PAGE_NOT_FOUND");

        // The requested value is applied as given, so re-sending the current lock state still
        // updates the modifier and saves.
        page.SetLocked(request.Locked);
        page.SetModified(request.ModifiedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built after SaveChangesAsync, and the row version bytes are passed to the
        // caller as a Base64 string.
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
