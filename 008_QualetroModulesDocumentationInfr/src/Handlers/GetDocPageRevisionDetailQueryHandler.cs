/*
 * Returns one revision of a documentation page, with the creator's display name. The page id is
 * resolved first through a static helper on the revisions-list handler, from the project,
 * documentation, version and page public ids plus the organization id. The revision is then read
 * without tracking, matched by its public id and that page. The creator's name is fetched from the
 * identity module only when a creator id is recorded.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocPageRevisionDetailQueryHandler : IQueryHandler<GetDocPageRevisionDetailQuery, DocPageRevisionDetailDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public GetDocPageRevisionDetailQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext, IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    public async Task<DocPageRevisionDetailDto> Handle(GetDocPageRevisionDetailQuery request, CancellationToken cancellationToken)
    {
        var pageId = await GetDocPageRevisionsQueryHandler.ResolvePageIdAsync(_dbContext, _projectsDbContext, request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId, request.PagePublicId, request.OrganizationId, cancellationToken);

        var revision = await _dbContext.DocPageRevisions.AsNoTracking()
            .FirstOrDefaultAsync(r => r.PublicId == request.RevisionPublicId && r.DocPageId == pageId, cancellationToken);

        if (revision is null)
            throw new NotFoundException("Revision not found.", "REVISION_NOT_FOUND");

        // Stays null when no creator is recorded or the identity module returns no matching user.
        string? createdByName = null;
        if (revision.CreatedBy.HasValue)
        {
            var members = await _identityModule.GetUsersByIdsAsync(new[] { revision.CreatedBy.Value }, cancellationToken);
            createdByName = members.FirstOrDefault()?.Name;
        }

        return new DocPageRevisionDetailDto(
            revision.PublicId, revision.CreatedAt, createdByName, revision.Title, revision.Content, revision.StructuredContent, revision.Icon);
    }
}
