/*
 * Looks up a project, then a documentation, a version and a snippet in that order, each scoped by
 * the internal id of the previous lookup and excluding soft-deleted rows, and throws
 * NotFoundException at the first missing step. It then lists the pages of that version that
 * reference the snippet. A substring filter runs in the database and a regex confirms each match
 * in memory. Results are ordered by page title.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetSnippetUsages;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetSnippetUsagesQueryHandler : IQueryHandler<GetSnippetUsagesQuery, List<SnippetUsageDto>>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSnippetUsagesQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<List<SnippetUsageDto>> Handle(
        GetSnippetUsagesQuery request,
        CancellationToken cancellationToken)
    {
        // The internal project id found here is what ties the documentation lookup to the
        // requested project.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d =>
                d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId
                && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Filtering on documentation.Id means a version public id that belongs to another
        // documentation is reported as not found.
        var version = await _dbContext.DocVersions
            .Where(v =>
                v.PublicId == request.VersionPublicId
                && v.DocumentationId == documentation.Id
                && !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var snippet = await _dbContext.DocSnippets
            .Where(s =>
                s.PublicId == request.SnippetPublicId
                && s.DocVersionId == version.Id
                && !s.IsDeleted)
            .Select(s => new { s.Name })
            .FirstOrDefaultAsync(cancellationToken);

        if (snippet == null)
            throw new NotFoundException("Snippet not found.", "SNIPPET_NOT_FOUND");

        var referencePrefix = SnippetReferenceMatcher.ReferencePrefix(snippet.Name);
        var referenceRegex = SnippetReferenceMatcher.ReferenceRegex(snippet.Name);

        // Contains on the prefix narrows the rows in the query, so full Content is loaded only for
        // candidate pages.
        var pages = await _dbContext.DocPages
            .Where(p =>
                p.DocVersionId == version.Id
                && !p.IsDeleted
                && p.Content.Contains(referencePrefix))
            .OrderBy(p => p.Title)
            .Select(p => new { p.PublicId, p.Title, p.Slug, p.Content })
            .ToListAsync(cancellationToken);

        // The regex decides actual references among the candidates; Where keeps the title order
        // from the query.
        return pages
            .Where(p => referenceRegex.IsMatch(p.Content))
            .Select(p => new SnippetUsageDto(p.PublicId, p.Title, p.Slug))
            .ToList();
    }
}
