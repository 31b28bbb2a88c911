/*
 * Edits a documentation snippet that belongs to a version the caller may change. Handle asks
 * DocMutationResolver for the version, then loads the snippet by public id within that version,
 * skipping deleted rows. A rename is checked against the other live snippets in the same version.
 * The caller's expected row version is applied before saving, and the result is mapped to a
 * DocSnippetDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocSnippet;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateDocSnippetCommandHandler : ICommandHandler<UpdateDocSnippetCommand, DocSnippetDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateDocSnippetCommandHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DocSnippetDto> Handle(UpdateDocSnippetCommand request, CancellationToken cancellationToken)
    {
        // Only the version from the returned pair is used; any failure inside the resolver stops
        // the handler before the snippet is read.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext,
            _projectsDbContext,
            request.ProjectPublicId,
            request.DocumentationPublicId,
            request.VersionPublicId,
            cancellationToken);

        // Restricting by DocVersionId keeps a snippet public id from another version from
        // matching.
        var snippet = await _dbContext.DocSnippets
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SnippetPublicId &&
                s.DocVersionId == version.Id &&
                !s.IsDeleted, cancellationToken);

        if (snippet is null)
        {
            throw new NotFoundException("Snippet not found.", "SNIPPET_NOT_FOUND");
        }

        // Check name uniqueness if name changed
        if (!string.Equals(snippet.Name, request.Name.Trim(), StringComparison.Ordinal))
        {
            // The current snippet is excluded by Id, so only a different live snippet holding the
            // trimmed name counts as a clash.
            var nameExists = await _dbContext.DocSnippets
                .AnyAsync(s => s.DocVersionId == version.Id && s.Name == request.Name.Trim() && s.Id != snippet.Id && !s.IsDeleted, cancellationToken);
            if (nameExists)
            {
                throw new ConflictException(
                    $"A snippet with name '{request.Name.Trim()}' already exists in this version.",
                    "DUPLICATE_SNIPPET_NAME");
            }
        }

        snippet.Update(request.Name, request.Content, request.Description);
        snippet.SetModified(request.ModifiedByUserId);

        // When given, the caller's RowVersion becomes the original value used by the save, instead
        // of the one just loaded.
        if (request.ExpectedRowVersion is not null)
        {
            _dbContext.Entry(snippet).Property(s => s.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // RowVersion is encoded as base64, and the sixth argument is the literal 0.
        return new DocSnippetDto(
            snippet.PublicId,
            snippet.Name,
            snippet.Slug,
            snippet.Content,
            snippet.Description,
            0,
            snippet.CreatedAt,
            snippet.ModifiedAt,
            Convert.ToBase64String(snippet.RowVersion));
    }
}
