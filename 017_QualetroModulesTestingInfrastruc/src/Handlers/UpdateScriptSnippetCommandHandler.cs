/*
 * Edits a live script snippet after checking that no other live snippet in the same project
 * already uses the requested name. It then saves the snippet with the modifying user and returns a
 * DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateScriptSnippet;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateScriptSnippetCommandHandler(
    TestingDbContext dbContext)
    : ICommandHandler<UpdateScriptSnippetCommand, ScriptSnippetDto>
{
    public async Task<ScriptSnippetDto> Handle(UpdateScriptSnippetCommand request, CancellationToken cancellationToken)
    {
        var snippet = await dbContext.ScriptSnippets
            .FirstOrDefaultAsync(s => s.PublicId == request.SnippetPublicId && !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Script snippet not found.", "SCRIPT_SNIPPET_NOT_FOUND");

        var nameExists = await dbContext.ScriptSnippets.AnyAsync(s =>
            s.ProjectId == snippet.ProjectId && s.Name == request.Name && s.Id != snippet.Id && !s.IsDeleted, cancellationToken);

        // Soft-deleted snippets and the snippet itself are excluded, so keeping the current name
        // or reusing a deleted snippet's name is allowed.
        if (nameExists)
            throw new ConflictException($"A script snippet with the name '{request.Name}' already exists in this project.", "SCRIPT_SNIPPET_NAME_DUPLICATE");

        // Tags are stored as a JSON array string; for example, ["api","smoke"] becomes
        // "[\"api\",\"smoke\"]". A null or empty array is stored as null.
        var tagsJson = request.Tags is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        snippet.Update(request.Name, request.Description, request.Code, tagsJson);
        snippet.SetModified(request.UserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The DTO echoes request.Tags rather than the stored string, so an empty array comes back
        // empty even though null was saved.
        return new ScriptSnippetDto(
            snippet.PublicId,
            snippet.Name,
            snippet.Description,
            snippet.Code,
            request.Tags,
            snippet.UsageCount,
            snippet.CreatedAt,
            snippet.ModifiedAt);
    }
}
