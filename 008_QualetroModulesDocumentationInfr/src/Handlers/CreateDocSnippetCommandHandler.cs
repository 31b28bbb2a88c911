/*
 * Creates a named snippet inside a documentation version. The shared mutation resolver supplies
 * the target version, and a name already used by a non-deleted snippet in that version is
 * rejected. The new entity is then built, stamped with the creating user and saved in one
 * SaveChanges call, and its public id and slug are returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocSnippet;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CreateDocSnippetCommandHandler : ICommandHandler<CreateDocSnippetCommand,CreateDocSnippetResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateDocSnippetCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<CreateDocSnippetResult> Handle(
        CreateDocSnippetCommand request,
        CancellationToken cancellationToken)
    {
        // Only the version half of the resolver's tuple is used, and that version's Id scopes both
        // the duplicate check and the new snippet.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext, request.ProjectPublicId,
            request.DocumentationPublicId, request.VersionPublicId, cancellationToken);

        // The request name is trimmed before comparison, so " Intro " and "Intro" collide.
        // Soft-deleted snippets are ignored, so a deleted snippet's name can be reused.
        var nameConflict = await _dbContext.DocSnippets
            .AnyAsync(s => s.DocVersionId == version.Id
                 && s.Name == request.Name.Trim()
                 && !s.IsDeleted, cancellationToken);

        if (nameConflict)
            throw new ConflictException(
                $"A snippet with name '{request.Name.Trim()}' already exists in this version.",
                "DUPLICATE_SNIPPET_NAME");

        var snippet = DocSnippet.Create(
            version.Id, request.Name, request.Content, request.Description);

        snippet.SetCreated(request.CreatedByUserId);

        _dbContext.DocSnippets.Add(snippet);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new CreateDocSnippetResult(snippet.PublicId, snippet.Slug);
    }
}
