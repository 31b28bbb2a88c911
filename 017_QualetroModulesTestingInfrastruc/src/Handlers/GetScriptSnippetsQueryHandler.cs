/*
 * Returns one page of a project's non-deleted script snippets, optionally filtered by a search
 * term, together with the total number of matches. The project's internal id is first resolved
 * from its public id and the caller's organization through the projects context, and every later
 * filter uses that id. The filtered query is counted before paging, then sorted, paged and
 * projected to the needed columns. Tags are stored as JSON text and turned into arrays in memory
 * after the rows are loaded.
 */
using System.Linq.Expressions;
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetScriptSnippets;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetScriptSnippetsQueryHandler
    : IQueryHandler<GetScriptSnippetsQuery, ScriptSnippetListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetScriptSnippetsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ScriptSnippetListDto> Handle(GetScriptSnippetsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var query = _dbContext.ScriptSnippets.AsNoTracking().Where(s => s.ProjectId == projectId && !s.IsDeleted);

        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            // Trimming keeps stray spaces from blocking matches; the tags are searched as raw JSON
            // text, so a term such as "api" also matches a tag like "api-v2".
            var term = request.SearchTerm.Trim();
            query = query.Where(s =>
                s.Name.Contains(term) ||
                (s.Description != null && s.Description.Contains(term)) ||
                (s.Tags != null && s.Tags.Contains(term)));
        }

        // The count runs on the filtered query before Skip and Take, so it covers every match:
        // with 45 matches, Skip 20 and Take 20 yield 20 rows and a total of 45.
        var totalCount = await query.CountAsync(cancellationToken);

        // Most-used snippets come first, and ThenBy on Name makes the order of equal usage counts
        // deterministic, so consecutive pages split the same ordering.
        var snippets = await query
            .OrderByDescending(s => s.UsageCount)
            .ThenBy(s => s.Name)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.Code,
                s.Tags,
                s.UsageCount,
                s.CreatedAt,
                s.ModifiedAt
            })
            .ToListAsync(cancellationToken);

        // Tags are deserialized after ToListAsync, outside the database query; a null or empty
        // Tags value becomes null rather than an empty array.
        return new ScriptSnippetListDto(
            snippets.Select(s => new ScriptSnippetDto(
                s.PublicId,
                s.Name,
                s.Description,
                s.Code,
                string.IsNullOrEmpty(s.Tags) ? null : JsonSerializer.Deserialize<string[]>(s.Tags),
                s.UsageCount,
                s.CreatedAt,
                s.ModifiedAt)).ToList(),
            totalCount);
    }
}
