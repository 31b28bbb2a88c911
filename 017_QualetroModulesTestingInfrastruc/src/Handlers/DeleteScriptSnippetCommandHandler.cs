/*
 * Finds a script snippet by public id among snippets not yet deleted, marks it deleted and
 * modified by the requesting user, and saves.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.DeleteScriptSnippet;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteScriptSnippetCommandHandler : ICommandHandler<DeleteScriptSnippetCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteScriptSnippetCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteScriptSnippetCommand request, CancellationToken cancellationToken)
    {
        var snippet = await _dbContext.ScriptSnippets
            .FirstOrDefaultAsync(s => s.PublicId == request.SnippetPublicId && !s.IsDeleted, cancellationToken);

        // An already deleted snippet is excluded by the query, so deleting it twice gives this
        // not-found error.
        if (snippet == null)
        {
            throw new NotFoundException("Script snippet not found.", "SCRIPT_SNIPPET_NOT_FOUND");
        }

        snippet.Delete(request.UserId);
        // Both calls receive the same user id and are persisted together by the save that follows.
        snippet.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
