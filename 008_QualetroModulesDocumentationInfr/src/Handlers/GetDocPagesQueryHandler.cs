/*
 * Returns the page summaries of one documentation version, with each lookup scoped by the one
 * before it. The project's public id is resolved to its internal id, which, together with the
 * organization id, restricts the search for a non-deleted documentation. That documentation's id
 * then restricts the version lookup. The version's non-deleted pages come back sorted by title.
 * Reads are untracked, and a missing documentation or version throws a coded NotFoundException.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocPages;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocPagesQueryHandler : IQueryHandler<GetDocPagesQuery, GetDocPagesResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDocPagesQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<GetDocPagesResult> Handle(GetDocPagesQuery request, CancellationToken cancellationToken)
    {
        // The internal project id is needed here because documentation rows are matched on
        // ProjectId.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId &&
                       d.ProjectId == projectId &&
                       d.OrganizationId == request.OrganizationId &&
                       !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Matching on documentation.Id means a version public id from another documentation also
        // yields VERSION_NOT_FOUND.
        var version = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId &&
                       v.DocumentationId == documentation.Id &&
                       !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // If the version has no live pages, the result holds an empty list rather than raising an
        // error.
        var pages = await _dbContext.DocPages
            .AsNoTracking()
            .Where(p => p.DocVersionId == version.Id && !p.IsDeleted)
            .OrderBy(p => p.Title)
            .Select(p => new DocPageSummaryDto(
                p.PublicId,
                p.Title,
                p.Slug,
                p.PageType,
                p.CreatedAt,
                p.ModifiedAt))
            .ToListAsync(cancellationToken);

        return new GetDocPagesResult(pages);
    }
}
