/*
 * Creates a reusable script snippet in a project after checking that no live snippet there already
 * has the same name, then returns it as a DTO. Tags are stored on the entity as a JSON string,
 * while the response carries the original array.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateScriptSnippet;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateScriptSnippetCommandHandler : ICommandHandler<CreateScriptSnippetCommand, ScriptSnippetDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateScriptSnippetCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ScriptSnippetDto> Handle(CreateScriptSnippetCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Soft-deleted snippets are excluded, so a name freed by deletion can be used again. The
        // name is compared exactly as sent, with no trimming.
        var exists = await _dbContext.ScriptSnippets
            .AnyAsync(s => s.ProjectId == projectId && s.Name == request.Name && !s.IsDeleted, cancellationToken);

        if (exists)
            throw new ConflictException(
                $"A script snippet with the name '{request.Name}' already exists in this project.",
                "SCRIPT_SNIPPET_NAME_DUPLICATE");

        // A null tag array and an empty one both store null, while ["ui","login"] is stored as
        // that JSON text.
        var tagsJson = request.Tags is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        var snippet = ScriptSnippet.Create(projectId, request.Name, request.Description, request.Code, tagsJson);
        snippet.SetCreated(request.CreatorUserId);
        _dbContext.ScriptSnippets.Add(snippet);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Tags come from the request rather than from the stored JSON, so nothing is deserialized
        // here.
        return new ScriptSnippetDto(
            snippet.PublicId, snippet.Name, snippet.Description, snippet.Code,
            request.Tags, snippet.UsageCount,
            snippet.CreatedAt, snippet.ModifiedAt);
    }
}
