/*
 * Returns one page of a project's non-deleted test scenarios, sorted by name, along with the total
 * count. It resolves the project's internal id, counts the filtered query, reads the requested
 * page with a count of non-deleted steps, then fetches folder public ids in one extra query and
 * maps each row to a DTO.
 */
using Microsoft.EntityFrameworkCore;

using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Application.Queries.GetTestScenarios;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestScenariosQueryHandler : IQueryHandler<GetTestScenariosQuery, TestScenarioListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestScenariosQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestScenarioListDto> Handle(GetTestScenariosQuery request, CancellationToken cancellationToken)
    {
        // Turns the organization-scoped public project id into the internal id that scenarios
        // reference.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var query = _dbContext.TestScenarios
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .OrderBy(s => s.Name);

        // The count runs before Skip/Take, so it covers all matches: with 45 scenarios and Skip
        // 20, Take 20, the page holds 20 rows while totalCount stays 45.
        var totalCount = await query.CountAsync(cancellationToken);

        var scenarios = await query
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.Tags,
                StepCount = s.Steps.Count(st => !st.IsDeleted),
                s.ScenarioFolderId,
                s.CreatedAt,
                s.ModifiedAt
            })
            .ToListAsync(cancellationToken);

        // Batch-fetch folder PublicIds for scenarios that have a folder (avoids N+1)
        var folderIds = scenarios
            .Where(s => s.ScenarioFolderId.HasValue)
            .Select(s => s.ScenarioFolderId!.Value)
            .Distinct()
            .ToList();

        // The folder query is skipped when no scenario on the page has a folder.
        var folderPublicIds = folderIds.Count > 0
            ? await _dbContext.ScenarioFolders
                .AsNoTracking()
                .Where(f => folderIds.Contains(f.Id))
                .Select(f => new { f.Id, f.PublicId })
                .ToDictionaryAsync(f => f.Id, f => f.PublicId, cancellationToken)
            : new Dictionary<long, Guid>();

        // Tags are stored as a JSON string array, and an empty or null value maps to null. A
        // folder id with no dictionary entry also yields a null folder id.
        var dtos = scenarios.Select(s => new TestScenarioDto(
            s.PublicId,
            s.Name,
            s.Description,
            string.IsNullOrEmpty(s.Tags) ? null : System.Text.Json.JsonSerializer.Deserialize<string[]>(s.Tags),
            s.StepCount,
            s.CreatedAt,
            s.ModifiedAt,
            s.ScenarioFolderId.HasValue
                ? folderPublicIds.TryGetValue(s.ScenarioFolderId.Value, out var fpid) ? fpid : null
                : null
        )).ToList();

        return new TestScenarioListDto(dtos, totalCount);
    }
}
