/*
 * Lists the non-deleted snippets of one documentation version, ordered by name, and counts for
 * each snippet how many of that version's pages reference it. The handler resolves the project,
 * then the documentation, then the version, with each lookup filtered by the ID found in the step
 * before. A missing documentation or version raises NotFoundException with its own error code.
 * Page contents are read once and then matched against every snippet in memory.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

public class GetDocSnippetsQueryHandler : IQueryHandler<GetDocSnippetsQuery, List<DocSnippetDto>>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDocSnippetsQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<List<DocSnippetDto>> Handle(GetDocSnippetsQuery request, CancellationToken cancellationToken)
    {
        // The project is resolved first so that a documentation belonging to another project is
        // reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Filtering on documentation.Id keeps a version public ID from matching a version of some
        // other documentation.
        var version = await _dbContext.DocVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var snippetRows = await _dbContext.DocSnippets
            .Where(s => s.DocVersionId == version.Id && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Slug,
                s.Content,
                s.Description,
                s.CreatedAt,
                s.ModifiedAt,
                s.RowVersion,
            })
            .ToListAsync(cancellationToken);

        // Returning early when there are no snippets skips loading page contents.
        if (snippetRows.Count == 0)
            return new List<DocSnippetDto>();

        // All page contents of the version are held in memory, so the matching below costs
        // snippets times pages.
        var contents = await _dbContext.DocPages
            .AsNoTracking()
            .Where(p => p.DocVersionId == version.Id && !p.IsDeleted)
            .Select(p => p.Content)
            .ToListAsync(cancellationToken);

        var results = new List<DocSnippetDto>(snippetRows.Count);
        foreach (var row in snippetRows)
        {
            var regex = SnippetReferenceMatcher.ReferenceRegex(row.Name);
            // This counts pages, not references: a page that names the snippet three times adds
            // one.
            var pagesUsingCount = contents.Count(regex.IsMatch);
            results.Add(new DocSnippetDto(
                row.PublicId,
                row.Name,
                row.Slug,
                row.Content,
                row.Description,
                pagesUsingCount,
                row.CreatedAt,
                row.ModifiedAt,
                Convert.ToBase64String(row.RowVersion)));
        }

        return results;
    }
}
