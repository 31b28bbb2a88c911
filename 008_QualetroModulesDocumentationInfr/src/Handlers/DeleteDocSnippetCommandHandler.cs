/*
 * Deletes one snippet of a documentation version. DocMutationResolver supplies the version, and
 * the snippet is found by public id within that version, then deleted and saved.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocSnippet;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteDocSnippetCommandHandler : ICommandHandler<DeleteDocSnippetCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteDocSnippetCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteDocSnippetCommand request, CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Snippets from another version, or ones already marked deleted, are filtered out, so
        // those requests get SNIPPET_NOT_FOUND.
        var snippet = await _dbContext.DocSnippets
            .FirstOrDefaultAsync(s => s.PublicId == request.SnippetPublicId && s.DocVersionId == version.Id && !s.IsDeleted, cancellationToken);

        if (snippet is null)
        {
            throw new NotFoundException("Snippet not found.", "SNIPPET_NOT_FOUND");
        }

        // No tree item is touched here, so this call plus the save makes up the whole change.
        snippet.Delete(request.DeletedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
