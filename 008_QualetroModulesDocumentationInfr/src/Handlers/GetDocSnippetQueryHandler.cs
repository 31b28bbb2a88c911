/*
 * Loads one documentation snippet by following a chain of public ids: project, then documentation
 * in that project, then version in that documentation, then snippet in that version. Each step
 * skips soft-deleted rows and throws NotFoundException with its own code when nothing matches.
 * Usage is counted by searching the version's pages for the snippet's placeholder text.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippet;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocSnippetQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetDocSnippetQuery, DocSnippetDto>
{
    public async Task<DocSnippetDto> Handle(GetDocSnippetQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Matching on the project id as well means a documentation id from another project is
        // reported as not found. Only the internal Id is selected, for the version lookup that
        // follows.
        var documentation = await dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId
                && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var version = await dbContext.DocVersions
            .Where(v => v.PublicId == request.VersionPublicId
                && v.DocumentationId == documentation.Id
                && !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var snippet = await dbContext.DocSnippets
            .Where(s => s.PublicId == request.SnippetPublicId
                && s.DocVersionId == version.Id
                && !s.IsDeleted)
            .Select(s => new
            {
                s.PublicId, s.Name, s.Slug, s.Content, s.Description,
                s.CreatedAt, s.ModifiedAt, s.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (snippet == null)
            throw new NotFoundException("Snippet not found.", "SNIPPET_NOT_FOUND");

        // Count pages that reference this snippet
        var placeholder = $"{{{{snippet:{snippet.Name}}}}}";
        // Doubled braces in the interpolated string produce literal ones, so a snippet named
        // footer gives {{snippet:footer}}. Only live pages of the same version are counted, and a
        // page counts once however often it holds the text.
        var usageCount = await dbContext.DocPages
            .CountAsync(p => p.DocVersionId == version.Id
                && !p.IsDeleted
                && p.Content.Contains(placeholder), cancellationToken);

        // The row version bytes are returned as a Base64 string.
        return new DocSnippetDto(
            snippet.PublicId, snippet.Name, snippet.Slug, snippet.Content, snippet.Description,
            usageCount, snippet.CreatedAt, snippet.ModifiedAt,
            Convert.ToBase64String(snippet.RowVersion));
    }
}
